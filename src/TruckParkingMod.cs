/*
 * Acts as the mod's entry point. The constructor registers the manifest's language files and
 * builds the JSON config. RegisterPrototypes hands prototype setup to TruckParkingData, and
 * RegisterDependencies binds the factory, command processor, picker controller and manager into
 * the resolver. Initialize later resolves that manager and calls PrepareAfterLoad, so it relies on
 * the registration above. Dispose drops the manager reference.
 */
using System;
using Mafi;
using Mafi.Collections;
using Mafi.Core.Game;
using Mafi.Core.Mods;

namespace TruckParking {
	public sealed class TruckParkingMod : IMod, IDisposable {
		[Obsolete("Use JsonConfig instead.")]
		public Option<IConfig> ModConfig => Option<IConfig>.None;
		public ModJsonConfig JsonConfig { get; }
		public ModManifest Manifest { get; }
		public bool IsUiOnly => false;

		/// <summary>
		/// Set in Initialize and cleared in Dispose; null before Initialize runs.
		/// </summary>
		private TruckParkingManager m_manager;

		public TruckParkingMod(ModManifest manifest) {
			Manifest = manifest;
			MultiLangLib.Lang.RegisterMod(manifest.Id, manifest.RootDirectoryPath);
			JsonConfig = new ModJsonConfig(this);
			Log.Info("TruckParking: constructed");
		}

		public void RegisterPrototypes(ProtoRegistrator registrator) {
			TruckParkingData.Register(registrator);
		}

		public void RegisterDependencies(DependencyResolverBuilder depBuilder, Mafi.Core.Prototypes.ProtosDb protosDb, bool gameWasLoaded) {
			depBuilder.RegisterDependency<ParkingAreaModelFactory>().AsAllInterfaces(false);
			depBuilder.RegisterDependency<ParkingAreaCommandsProcessor>().AsAllInterfaces(false);
			depBuilder.RegisterDependency<ParkingBuildingPickerInputController>().AsSelf();
			depBuilder.RegisterDependency<TruckParkingManager>().AsSelf();
		}

		public void EarlyInit(DependencyResolver resolver) {
		}

		public void Initialize(DependencyResolver resolver, bool gameWasLoaded) {
			m_manager = resolver.Resolve<TruckParkingManager>();
			// gameWasLoaded is passed through so the manager can tell a loaded save from a new
			// game.
			m_manager.PrepareAfterLoad(gameWasLoaded);
			Log.Info($"TruckParking: initialized with 48 parking variants, all-vehicle filters, building links, and maintenance bonuses; loadedSave={gameWasLoaded}.");
		}

		public void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues) {
		}

		public void Dispose() {
			m_manager = null;
		}
	}
}

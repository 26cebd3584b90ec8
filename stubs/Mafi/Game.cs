// Stand-in for the game (stubs/): the simulation loop's events, input commands and their scheduler,
// input controllers, and GameHost, which does the game's part: it loads a mod, builds a small world
// and steps the simulation. Not the game's code.
using System;
using System.Collections.Generic;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Input;
using Mafi.Serialization;

namespace Mafi.Core.Simulation {
	public sealed class SimEvent {
		private readonly List<(object Owner, Action Action)> m_subscribers = new List<(object, Action)>();

		/// <summary>Subscribes for this run only; nothing of it goes into a save.</summary>
		public void AddNonSaveable<T>(T owner, Action action) where T : class => m_subscribers.Add((owner, action));

		public void RemoveNonSaveable<T>(T owner, Action action) where T : class =>
			m_subscribers.RemoveAll(s => ReferenceEquals(s.Owner, owner) && s.Action.Equals(action));

		internal void Invoke() {
			foreach (var (_, action) in m_subscribers.ToArray()) {
				action();
			}
		}
	}

	public interface ISimLoopEvents {
		SimEvent UpdateEnd { get; }
	}

	public sealed class SimLoopEvents : ISimLoopEvents {
		public SimEvent UpdateEnd { get; } = new SimEvent();
	}
}

namespace Mafi.Core.Input {
	public abstract class InputCommand {
		public bool IsProcessed { get; private set; }
		/// <summary>The error the processor reported, or null after a success.</summary>
		public string ErrorMessage { get; private set; }

		public void SetResultSuccess() {
			IsProcessed = true;
			ErrorMessage = null;
		}

		public void SetResultError(string errorMessage) {
			IsProcessed = true;
			ErrorMessage = errorMessage;
		}

		/// <summary>A command carries no base data of its own in the stand-in.</summary>
		protected virtual void SerializeData(BlobWriter writer) {
		}

		protected virtual void DeserializeData(BlobReader reader) {
		}
	}

	public interface ICommandProcessor<TCmd> : IAction<TCmd> where TCmd : InputCommand {
	}

	public interface IInputScheduler {
		T ScheduleInputCmd<T>(T command) where T : InputCommand;
	}

	/// <summary>Hands each command to the processor registered for its type, at once.</summary>
	public sealed class InputScheduler : IInputScheduler {
		private readonly DependencyResolver m_resolver;

		public InputScheduler(DependencyResolver resolver) {
			m_resolver = resolver;
		}

		public T ScheduleInputCmd<T>(T command) where T : InputCommand {
			m_resolver.Resolve<ICommandProcessor<T>>().Invoke(command);
			return command;
		}
	}

	/// <summary>A tool of the game's UI that takes the player's clicks while it is active.</summary>
	public interface IInputController {
		void Activate();
		void Deactivate();
		/// <summary>The player picked the entity; returns true when the controller used it.</summary>
		bool OnEntityPicked(IEntity entity);
	}

	public sealed class InputControllersManager {
		public IInputController ActiveController { get; private set; }

		public void ActivateController(IInputController controller) {
			ActiveController?.Deactivate();
			ActiveController = controller;
			controller.Activate();
		}

		public void DeactivateController(IInputController controller) {
			if (ReferenceEquals(ActiveController, controller)) {
				ActiveController = null;
				controller.Deactivate();
			}
		}

		/// <summary>The player clicks an entity in the world.</summary>
		public bool PickEntity(IEntity entity) => ActiveController?.OnEntityPicked(entity) ?? false;
	}
}

namespace Mafi.Core.Game {
	/// <summary>
	/// The game's part: registers the mod's prototypes and dependencies beside the world's services,
	/// loads a save where one is given, initializes the mod and steps the simulation.
	/// </summary>
	public sealed class GameHost : IDisposable {
		public readonly ProtosDb ProtosDb = new ProtosDb();
		public readonly TerrainManager Terrain;
		public readonly EntitiesManager Entities;
		public readonly VehiclesManager Vehicles;
		public readonly LogisticsZonesManager LogisticsZones = new LogisticsZonesManager();
		public readonly SimLoopEvents SimLoop = new SimLoopEvents();
		public readonly InputControllersManager InputControllers = new InputControllersManager();
		public readonly DependencyResolver Resolver;
		private readonly IMod m_mod;

		/// <param name="loadSave">Reads the saved objects into this world; the game then counts as loaded.</param>
		public GameHost(IMod mod, Action<GameHost> loadSave = null, int terrainSize = 64) {
			m_mod = mod;
			Terrain = new TerrainManager(terrainSize, terrainSize);
			var occupancy = new TerrainOccupancyManager(Terrain);
			Entities = new EntitiesManager(occupancy, new EntityContext());
			Vehicles = new VehiclesManager(Entities);
			mod.RegisterPrototypes(new ProtoRegistrator(ProtosDb));
			var builder = new DependencyResolverBuilder();
			foreach (object service in new object[] { ProtosDb, Terrain, occupancy, Entities, Vehicles, LogisticsZones, SimLoop,
				InputControllers, new NavigateToJob.Factory(Terrain), new VehicleSurfaceProvider(Terrain) }) {
				builder.RegisterInstance(service);
			}
			builder.RegisterDependency<InputScheduler>().AsAllInterfaces(true);
			bool gameWasLoaded = loadSave != null;
			mod.RegisterDependencies(builder, ProtosDb, gameWasLoaded);
			Resolver = builder.Build();
			loadSave?.Invoke(this);
			mod.EarlyInit(Resolver);
			mod.Initialize(Resolver, gameWasLoaded);
		}

		/// <summary>Runs simulation updates: vehicles do their jobs, then UpdateEnd is raised.</summary>
		public void Update(int updates = 1) {
			for (int i = 0; i < updates; i++) {
				Vehicles.UpdateJobs();
				SimLoop.UpdateEnd.Invoke();
			}
		}

		/// <summary>Ends the game: the mod, then every class the resolver built, are disposed.</summary>
		public void Dispose() {
			(m_mod as IDisposable)?.Dispose();
			Resolver.Dispose();
		}
	}
}

// Stand-in for the game (stubs/): its dependency injection. Registered classes are built by
// constructor injection from the host's services and the other registrations. Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mafi {
	public sealed class DependencyResolverBuilder {
		private readonly Dictionary<Type, Type> m_bindings = new Dictionary<Type, Type>();
		private readonly Dictionary<Type, object> m_instances = new Dictionary<Type, object>();

		public Registration RegisterDependency<T>() where T : class => new Registration(this, typeof(T));

		/// <summary>Registers a ready service of the host under its own type and all its interfaces.</summary>
		public void RegisterInstance(object instance) {
			m_instances[instance.GetType()] = instance;
			new Registration(this, instance.GetType()).AsAllInterfaces(true);
		}

		public DependencyResolver Build() => new DependencyResolver(new Dictionary<Type, Type>(m_bindings), new Dictionary<Type, object>(m_instances));

		public sealed class Registration {
			private readonly DependencyResolverBuilder m_builder;
			private readonly Type m_type;

			internal Registration(DependencyResolverBuilder builder, Type type) {
				m_builder = builder;
				m_type = type;
			}

			public void AsSelf() => m_builder.m_bindings[m_type] = m_type;

			public void AsAllInterfaces(bool alsoAsSelf) {
				foreach (Type iface in m_type.GetInterfaces()) {
					m_builder.m_bindings[iface] = m_type;
				}
				if (alsoAsSelf) {
					AsSelf();
				}
			}
		}
	}

	/// <summary>
	/// Builds each registered class once, on first use, and disposes the ones it built when the game
	/// ends.
	/// </summary>
	public sealed class DependencyResolver : IDisposable {
		private readonly Dictionary<Type, Type> m_bindings;
		private readonly Dictionary<Type, object> m_instances;
		private readonly List<object> m_built = new List<object>();

		internal DependencyResolver(Dictionary<Type, Type> bindings, Dictionary<Type, object> instances) {
			m_bindings = bindings;
			m_instances = instances;
			m_bindings[typeof(DependencyResolver)] = typeof(DependencyResolver);
			m_instances[typeof(DependencyResolver)] = this;
		}

		public T Resolve<T>() => (T)Resolve(typeof(T));

		public object Resolve(Type type) {
			if (!m_bindings.TryGetValue(type, out Type implementation)) {
				throw new InvalidOperationException($"No dependency is registered for {type}.");
			}
			if (m_instances.TryGetValue(implementation, out object instance)) {
				return instance;
			}
			var constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
			instance = constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
			m_instances[implementation] = instance;
			m_built.Add(instance);
			return instance;
		}

		public void Dispose() {
			for (int i = m_built.Count - 1; i >= 0; i--) {
				(m_built[i] as IDisposable)?.Dispose();
			}
			m_built.Clear();
		}
	}
}

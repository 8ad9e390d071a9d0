// Stand-in for MvvmCross's IoC: `Mvx.IoCProvider`, `IMvxIoCProvider`, its container and
// `MvxIoCContainerExtensions`. Thread-safe; instance and lazy singletons, per-resolve types (open generics
// too, e.g. ILogger<>), construction by constructor injection. No WinUI types, so it runs anywhere.
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using MvvmCross.IoC;

namespace MvvmCross
{
    public static class Mvx
    {
        /// <summary>The app's container, set by <see cref="MvxIoCProvider.Initialize"/> (the setup calls it).</summary>
        public static IMvxIoCProvider? IoCProvider { get; internal set; }
    }
}

namespace MvvmCross.IoC
{
    public interface IMvxIoCProvider
    {
        /// <summary>The registered instance or a new construction; null when <typeparamref name="T"/> is not registered.</summary>
        T? Resolve<T>() where T : class;

        bool TryResolve<T>([NotNullWhen(true)] out T? resolved) where T : class;

        /// <summary>Whether <paramref name="type"/> is registered, without constructing it.</summary>
        bool CanResolve(Type type);

        /// <summary>The singleton registered for <typeparamref name="T"/>; throws when there is none.</summary>
        T GetSingleton<T>() where T : class;

        /// <summary>Constructs <paramref name="type"/> (registered or not) by constructor injection.</summary>
        object IoCConstruct(Type type);

        void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class;

        /// <summary>Registers a singleton built by <paramref name="theConstructor"/> on its first resolve.</summary>
        void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class;

        /// <summary>Each resolve of a closed <paramref name="tFrom"/> constructs the matching <paramref name="tTo"/>; both are open generics.</summary>
        void RegisterType(Type tFrom, Type tTo);
    }

    public sealed class MvxIoCProvider : IMvxIoCProvider
    {
        private sealed class Registration(Func<object> create)
        {
            public Func<object> Create { get; } = create;
            public object? Instance { get; set; }
        }

        // One re-entrant lock: a construction resolves its own dependencies on the same thread.
        private readonly object _lock = new();
        private readonly Dictionary<Type, Registration> _registrations = new();
        private readonly Dictionary<Type, Type> _openGenericTypes = new();
        private readonly HashSet<Type> _constructing = new();

        /// <summary>Creates a new container and makes it <see cref="Mvx.IoCProvider"/>.</summary>
        public static IMvxIoCProvider Initialize() => Mvx.IoCProvider = new MvxIoCProvider();

        public T? Resolve<T>() where T : class => TryResolve(typeof(T), false, out var resolved) ? (T)resolved : null;

        public bool TryResolve<T>([NotNullWhen(true)] out T? resolved) where T : class
        {
            resolved = Resolve<T>();
            return resolved is not null;
        }

        public T GetSingleton<T>() where T : class
            => TryResolve(typeof(T), true, out var resolved)
                ? (T)resolved
                : throw new KeyNotFoundException($"No singleton is registered for {typeof(T).FullName}.");

        public void RegisterSingleton<TInterface>(TInterface theObject) where TInterface : class
            => Register(typeof(TInterface), new Registration(() => theObject) { Instance = theObject });

        public void RegisterSingleton<TInterface>(Func<TInterface> theConstructor) where TInterface : class
            => Register(typeof(TInterface), new Registration(theConstructor));

        public void RegisterType(Type tFrom, Type tTo)
        {
            lock (_lock)
                _openGenericTypes[tFrom] = tTo;
        }

        /// <summary>
        ///     Uses the public constructor with the most parameters whose parameters are all registered or optional;
        ///     optional ones that are not registered take their default.
        /// </summary>
        public object IoCConstruct(Type type)
        {
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = ctor.GetParameters();
                if (!parameters.All(p => p.IsOptional || CanResolve(p.ParameterType)))
                    continue;

                var args = parameters
                    .Select(p => TryResolve(p.ParameterType, false, out var resolved) ? resolved : Type.Missing)
                    .ToArray();
                return ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, args, null);
            }

            throw new InvalidOperationException($"No public constructor of {type.FullName} can be satisfied from the IoC container.");
        }

        private void Register(Type type, Registration registration)
        {
            lock (_lock)
                _registrations[type] = registration;
        }

        public bool CanResolve(Type type)
        {
            lock (_lock)
                return _registrations.ContainsKey(type)
                    || (type.IsConstructedGenericType && _openGenericTypes.ContainsKey(type.GetGenericTypeDefinition()));
        }

        private bool TryResolve(Type type, bool singletonOnly, [NotNullWhen(true)] out object? resolved)
        {
            resolved = null;
            lock (_lock)
            {
                if (_registrations.TryGetValue(type, out var registration))
                {
                    if (registration.Instance is null)
                    {
                        if (!_constructing.Add(type))
                            throw new InvalidOperationException($"Circular dependency while constructing {type.FullName}.");
                        try
                        {
                            registration.Instance = registration.Create();
                        }
                        finally
                        {
                            _constructing.Remove(type);
                        }
                    }

                    resolved = registration.Instance;
                    return true;
                }

                if (!singletonOnly && type.IsConstructedGenericType
                    && _openGenericTypes.TryGetValue(type.GetGenericTypeDefinition(), out var openType))
                {
                    resolved = IoCConstruct(openType.MakeGenericType(type.GenericTypeArguments));
                    return true;
                }
            }

            return false;
        }
    }

    public static class MvxIoCContainerExtensions
    {
        /// <summary>Registers <typeparamref name="TType"/>, constructed by injection on the first resolve of <typeparamref name="TInterface"/>.</summary>
        public static void LazyConstructAndRegisterSingleton<TInterface, TType>(this IMvxIoCProvider ioc)
            where TInterface : class
            where TType : class, TInterface
            => ioc.RegisterSingleton<TInterface>(() => (TType)ioc.IoCConstruct(typeof(TType)));

        public static void LazyConstructAndRegisterSingleton<TInterface>(this IMvxIoCProvider ioc, Func<TInterface> constructor)
            where TInterface : class
            => ioc.RegisterSingleton(constructor);
    }
}

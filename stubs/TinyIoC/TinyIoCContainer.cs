// Stand-in for the TinyIoC container, which no package registry serves here. Written from its
// callers: the platform registers its services once at start (Register<TInterface, TImplementation>),
// and the code resolves them wherever it needs them (Resolve<T>). Each registration is a singleton,
// created on the first Resolve. Compiled into DorverenMobileXCommon, beside the TinyIoC enums in DorverenMobileXCommon/src/TinyIoC.
using System;
using System.Collections.Generic;

namespace TinyIoC
{
    public sealed class TinyIoCContainer
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Type, Lazy<object>> _registrations = new Dictionary<Type, Lazy<object>>();

        public static TinyIoCContainer Current { get; } = new TinyIoCContainer();

        /// <summary>
        /// Registers TImplementation as the single instance handed out for TInterface. A later
        /// registration of the same TInterface replaces the earlier one.
        /// </summary>
        public void Register<TInterface, TImplementation>()
            where TInterface : class
            where TImplementation : class, TInterface
        {
            var instance = new Lazy<object>(() => Activator.CreateInstance(typeof(TImplementation), true));
            lock (_lock)
            {
                _registrations[typeof(TInterface)] = instance;
            }
        }

        public T Resolve<T>() where T : class
        {
            Lazy<object> instance;
            lock (_lock)
            {
                if (!_registrations.TryGetValue(typeof(T), out instance))
                {
                    throw new TinyIoCResolutionException(typeof(T));
                }
            }
            return (T)instance.Value;
        }
    }

    public class TinyIoCResolutionException : Exception
    {
        public TinyIoCResolutionException(Type type)
            : base("Unable to resolve type: " + type.FullName)
        {
        }
    }
}

// Stands in for TinyIoC: a container of registered instances and factories, as the app
// registers and resolves its services.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace TinyIoC
{
    /// <summary>Named parameters handed to a factory.</summary>
    public sealed class NamedParameterOverloads : Dictionary<string, object>
    {
    }

    public sealed class TinyIoCContainer
    {
        readonly ConcurrentDictionary<Type, Func<object>> _registrations = new ConcurrentDictionary<Type, Func<object>>();

        public static TinyIoCContainer Current { get; } = new TinyIoCContainer();

        /// <summary>Every resolve gives this one instance.</summary>
        public void Register<RegisterType>(RegisterType instance) where RegisterType : class =>
            _registrations[typeof(RegisterType)] = () => instance;

        /// <summary>Every resolve calls the factory for a new instance.</summary>
        public void Register<RegisterType>(Func<TinyIoCContainer, NamedParameterOverloads, RegisterType> factory) where RegisterType : class =>
            _registrations[typeof(RegisterType)] = () => factory(this, new NamedParameterOverloads());

        public ResolveType Resolve<ResolveType>() where ResolveType : class =>
            _registrations.TryGetValue(typeof(ResolveType), out var make)
                ? (ResolveType)make()
                : throw new InvalidOperationException("Unable to resolve type: " + typeof(ResolveType).FullName);
    }
}

// Stand-in for the POS host's SDK (RetailHero.POS.Core.Shared.Services): the host registers its
// services here (the ITransaction) and the plug-ins look them up. Not the host's code.
using System;
using System.Collections.Generic;

namespace RetailHero.POS.Core.Shared.Services;

public sealed class ServiceProvider
{
    private readonly Dictionary<Type, object> _services = new();

    public static ServiceProvider Instance { get; } = new();

    /// <summary>The host's side: makes the service known under its type.</summary>
    public void Register(Type serviceType, object service)
    {
        lock (_services)
        {
            _services[serviceType] = service;
        }
    }

    public bool IsRegistered(Type serviceType)
    {
        lock (_services)
        {
            return _services.ContainsKey(serviceType);
        }
    }

    public object? GetService(Type serviceType)
    {
        lock (_services)
        {
            return _services.TryGetValue(serviceType, out var service) ? service : null;
        }
    }
}

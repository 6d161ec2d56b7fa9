// Stand-in for the product's registration helpers (Eltador.Bootstrapping): Unity-style registrations on an MS DI service collection.
using Microsoft.Extensions.DependencyInjection;

namespace Eltador.Bootstrapping;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers one singleton <typeparamref name="TImpl"/> that serves the type itself and every interface
    /// registered for it this way.
    /// </summary>
    public static IServiceCollection RegisterInterfaceAndTypeSingleton<TInterface, TImpl>(this IServiceCollection services)
        where TImpl : class, TInterface
        where TInterface : class
    {
        Registrations.Of(services);
        if (services.All(descriptor => descriptor.ServiceType != typeof(TImpl)))
            services.AddSingleton(provider => (TImpl)ServiceProviderExtensions.Construct(provider, typeof(TImpl), []));
        services.AddSingleton<TInterface>(provider => provider.GetRequiredService<TImpl>());
        return services;
    }

    /// <summary>Maps the interface to a new <typeparamref name="TImpl"/> on every resolve.</summary>
    public static IServiceCollection RegisterType<TInterface, TImpl>(this IServiceCollection services)
        where TImpl : class, TInterface
        where TInterface : class
    {
        Registrations.Of(services).TypeMappings[typeof(TInterface)] = typeof(TImpl);
        services.AddTransient<TInterface>(provider => (TImpl)ServiceProviderExtensions.Construct(provider, typeof(TImpl), []));
        return services;
    }

    /// <summary>Registers one shared instance of the concrete type.</summary>
    public static IServiceCollection RegisterSingleton<T>(this IServiceCollection services)
        where T : class
    {
        Registrations.Of(services);
        services.AddSingleton(provider => (T)ServiceProviderExtensions.Construct(provider, typeof(T), []));
        return services;
    }

    /// <summary>Registers the instance for <typeparamref name="T"/>, the static type of the argument.</summary>
    public static IServiceCollection RegisterInstance<T>(this IServiceCollection services, T instance)
        where T : class
    {
        Registrations.Of(services);
        services.AddSingleton(instance);
        return services;
    }
}

/// <summary>
/// What the registration helpers remember about a service collection, so that resolving with overrides can see
/// the registrations the built provider does not expose.
/// </summary>
internal sealed class Registrations
{
    private Registrations(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }

    /// <summary>Interface to implementation of the transient mappings made with RegisterType.</summary>
    public Dictionary<Type, Type> TypeMappings { get; } = new();

    public static Registrations Of(IServiceCollection services)
    {
        var existing = services.FirstOrDefault(descriptor => descriptor.ServiceType == typeof(Registrations))?.ImplementationInstance;
        if (existing is Registrations registrations)
            return registrations;

        registrations = new Registrations(services);
        services.AddSingleton(registrations);
        return registrations;
    }
}

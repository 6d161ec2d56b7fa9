// Stand-in for the product's Unity-style resolving (Eltador.Bootstrapping): resolve with overrides and build unregistered classes.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.DependencyInjection;

namespace Eltador.Bootstrapping;

public static class ServiceProviderExtensions
{
    [ThreadStatic]
    private static HashSet<Type>? _typesUnderConstruction;

    /// <summary>
    /// Without overrides a registered service comes from the container. Otherwise, and for unregistered classes, a new
    /// instance is built: each constructor parameter is taken from the overrides (by their static type), else from the
    /// container, else built the same way. The overrides also reach the dependencies built for it.
    /// </summary>
    public static T Resolve<T>(this IServiceProvider provider, params DependencyOverride[] overrides)
    {
        return (T)ResolveDependency(provider, typeof(T), overrides)!;
    }

    private static object? ResolveDependency(IServiceProvider provider, Type type, DependencyOverride[] overrides)
    {
        var dependencyOverride = overrides.LastOrDefault(o => o.Type == type);
        if (dependencyOverride is not null)
            return dependencyOverride.Value;

        var registrations = provider.GetService(typeof(Registrations)) as Registrations;
        var descriptor = registrations?.Services.LastOrDefault(d => d.ServiceType == type);
        if (descriptor is { Lifetime: ServiceLifetime.Transient })
        {
            // Transient registrations are built here, so that they too get unregistered classes and the overrides.
            if (descriptor.ImplementationType is not null)
                return Construct(provider, descriptor.ImplementationType, overrides);
            if (descriptor.ImplementationFactory is not null && registrations!.TypeMappings.TryGetValue(type, out var mappedType))
                return Construct(provider, mappedType, overrides);
        }

        if (IsRegistered(provider, type, descriptor))
            return provider.GetRequiredService(type);

        if (IsConstructible(type))
            return Construct(provider, type, overrides);

        throw new InvalidOperationException($"Cannot resolve {type.FullName}: it is not registered and is no concrete class.");
    }

    /// <summary>Builds a new instance with the constructor that has the most parameters that can all be supplied.</summary>
    internal static object Construct(IServiceProvider provider, Type type, DependencyOverride[] overrides)
    {
        var typesUnderConstruction = _typesUnderConstruction ??= new HashSet<Type>();
        if (!typesUnderConstruction.Add(type))
            throw new InvalidOperationException($"Cannot build {type.FullName}: its constructor needs, directly or not, itself.");

        try
        {
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => CanSupply(provider, p, overrides)))
                ?? throw new InvalidOperationException($"Cannot build {type.FullName}: no public constructor whose parameters can all be supplied.");

            var arguments = constructor.GetParameters()
                .Select(p => p.IsOptional && !CanResolve(provider, p.ParameterType, overrides)
                    ? p.DefaultValue
                    : ResolveDependency(provider, p.ParameterType, overrides))
                .ToArray();

            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
        finally
        {
            typesUnderConstruction.Remove(type);
        }
    }

    private static bool CanSupply(IServiceProvider provider, ParameterInfo parameter, DependencyOverride[] overrides)
        => parameter.IsOptional || CanResolve(provider, parameter.ParameterType, overrides);

    private static bool CanResolve(IServiceProvider provider, Type type, DependencyOverride[] overrides)
    {
        if (overrides.Any(o => o.Type == type))
            return true;

        var registrations = provider.GetService(typeof(Registrations)) as Registrations;
        var descriptor = registrations?.Services.LastOrDefault(d => d.ServiceType == type);
        return IsRegistered(provider, type, descriptor) || IsConstructible(type);
    }

    private static bool IsRegistered(IServiceProvider provider, Type type, ServiceDescriptor? descriptor)
    {
        if (descriptor is not null)
            return true;
        var isService = provider.GetService(typeof(IServiceProviderIsService)) as IServiceProviderIsService;
        return isService?.IsService(type) ?? provider.GetService(type) is not null;
    }

    private static bool IsConstructible(Type type)
        => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && type != typeof(string)
           && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructors().Length > 0;
}

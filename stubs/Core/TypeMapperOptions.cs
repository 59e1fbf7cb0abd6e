// Stand-in for the maker's type mapper registration (Jalvavik.Core.Mapper.Dependency).
using Jalvavik.Core.Mapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Jalvavik.Core.Mapper.Dependency;

public sealed class TypeMapperOptions
{
    internal Dictionary<(Type To, Type From), object> Cases { get; } = new();

    public void AddCase<TTo, TFrom>(IMapperFromCase<TTo, TFrom> mapperCase)
    {
        Cases[(typeof(TTo), typeof(TFrom))] = mapperCase;
    }
}

public static class TypeMapperInjectorExtension
{
    /// <summary>Adds the type mapper; the cases of every call add up.</summary>
    public static IServiceCollection AddTypeMapper(this IServiceCollection services, Action<TypeMapperOptions> configure)
    {
        services.Configure(configure);
        services.TryAddSingleton<ITypeMapper, TypeMapper>();
        return services;
    }
}

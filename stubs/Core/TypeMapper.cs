// Stand-in for the maker's type mapper (Jalvavik.Core.Mapper): maps through the cases registered
// with AddTypeMapper.
using Jalvavik.Core.Mapper.Dependency;
using Microsoft.Extensions.Options;

namespace Jalvavik.Core.Mapper;

public interface IMapperFromCase<TTo, TFrom>
{
    TTo MapFromModel(TFrom model, object? context);
}

public interface ITypeMapper
{
    TTo MapFromModel<TTo, TFrom>(TFrom model);
}

internal sealed class TypeMapper : ITypeMapper
{
    private readonly TypeMapperOptions _options;

    public TypeMapper(IOptions<TypeMapperOptions> options)
    {
        _options = options.Value;
    }

    public TTo MapFromModel<TTo, TFrom>(TFrom model)
    {
        if (!_options.Cases.TryGetValue((typeof(TTo), typeof(TFrom)), out var mapperCase))
        {
            throw new InvalidOperationException($"No mapper case from {typeof(TFrom).Name} to {typeof(TTo).Name}");
        }
        return ((IMapperFromCase<TTo, TFrom>)mapperCase).MapFromModel(model, null);
    }
}

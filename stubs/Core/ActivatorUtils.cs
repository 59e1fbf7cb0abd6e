// Stand-in for the maker's activator helper (Jalvavik.Core.Utils).
namespace Jalvavik.Core.Utils;

public static class ActivatorUtils
{
    /// <summary>
    /// Creates an instance through the public constructor with the fewest parameters, passing each
    /// parameter its default value.
    /// </summary>
    public static T CreateInstanceWithDefaultParams<T>()
    {
        var constructor = typeof(T).GetConstructors().OrderBy(c => c.GetParameters().Length).First();
        var args = constructor.GetParameters()
            .Select(p => p.HasDefaultValue ? p.DefaultValue
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)
            .ToArray();
        return (T)constructor.Invoke(args);
    }
}

using System.Linq;
using System.Reflection;

namespace RALBENOR.Output.FtdiInterop;

/// <summary>
/// Builds a <typeparamref name="TTarget"/> from any object by copying the readable properties of
/// the source into the writable properties of the same name and type.
/// </summary>
internal static class PropertyCopy<TTarget> where TTarget : new()
{
    private static readonly PropertyInfo[] Targets = typeof(TTarget).GetProperties().Where(p => p.CanWrite).ToArray();

    public static TTarget CopyFrom(object source)
    {
        var target = new TTarget();
        var sourceType = source.GetType();
        foreach (var property in Targets)
        {
            var from = sourceType.GetProperty(property.Name);
            if (from is not null && from.CanRead && from.PropertyType == property.PropertyType)
                property.SetValue(target, from.GetValue(source));
        }

        return target;
    }
}

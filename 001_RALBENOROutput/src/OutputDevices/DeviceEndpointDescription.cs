/*
 * Wraps one endpoint string as a value whose equality and hash depend only on its runtime type and
 * PortInternal, with a ToString that prints both stored strings.
 */
using System.Text;
using DORMEREL.Devices;

namespace RALBENOR.Output.OutputDevices;

internal sealed class DeviceEndpointDescription(
    string endpointDescription
        ) : IDeviceEndpointDescription, IEquatable<DeviceEndpointDescription>
{
    /// <summary>
    /// Null is rejected here, and because initializers run in declaration order, the throw happens
    /// before PortInternal is assigned.
    /// </summary>
    public string Endpoint { get; } = endpointDescription ??
                                      throw new ArgumentNullException(nameof(endpointDescription));
    
    public string? PortInternal { get; private set; } =
        endpointDescription;

    private Type CurrentClr => GetType();

    public override string ToString()
    {
        StringBuilder sb = new();
        sb.Append("{");
        sb.Append(nameof(DeviceEndpointDescription));
        sb.Append(" ");

        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }

        sb.Append("}");
        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder stringBuilder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        stringBuilder.Append(nameof(Endpoint));
        stringBuilder.Append(" = ");
        stringBuilder.Append(Endpoint);
        stringBuilder.Append(", ");

        stringBuilder.Append(nameof(PortInternal));
        stringBuilder.Append(" = ");
        stringBuilder.Append(PortInternal);
        return true;
    }

    public override int GetHashCode()
    {
        // Endpoint is left out of the hash, matching Equals; the type hash is scaled before the
        // PortInternal hash is added.
        return EqualityComparer<Type>.Default.GetHashCode(this.CurrentClr) * -1521134295 + EqualityComparer<string?>.Default.GetHashCode(PortInternal);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as DeviceEndpointDescription);
    }

    public bool Equals(DeviceEndpointDescription? other)
    {
        // No == operator is declared for this class, so the first test is reference equality;
        // otherwise objects match on exact runtime type and on PortInternal under the default
        // string comparer.
        return (this == other) || (other is not null &&
               CurrentClr == other.CurrentClr &&
               EqualityComparer<string?>.Default.Equals(PortInternal, other.PortInternal));
    }
}

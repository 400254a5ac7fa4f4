/*
 * Edits the Ode device description, adding two ports' universe counts and start numbers to the
 * fields the base class handles. GetParameters and SetParameters let the base copy the shared
 * fields first, then copy the four port values between the description and reactive properties.
 */
namespace RALBENOR.ViewModels.Ralbenor;


using CommunityToolkit.Diagnostics;

using RALBENOR.DependencyInjection;
using DORMEREL.Devices.Ralbenor;

using ReactiveUI;
using ReactiveUI.SourceGenerators;


public sealed partial class RalbenorOdeParametersViewModel : RalbenorDormerelDeviceParametersViewModel<
    RalbenorOdeDeviceDescription
>
{
    /// <summary>
    /// The ReactiveUI source generator turns each marked field into a public property with change
    /// notification, such as UniverseCountForPort1, which the methods below read and write.
    /// </summary>
    [Reactive]
    private byte _universeCountForPort1;
    [Reactive]
    private byte _universeCountForPort2;
    [Reactive]
    private ushort _universeNumberForPort1;
    [Reactive]
    private ushort _universeNumberForPort2;

    /// <summary>
    /// These bounds are only exposed through the read-only properties below; this class does not
    /// clamp values against them, so zero can still arrive through SetParameters.
    /// </summary>
    private readonly byte universeCountForPortMin = 1;
    private readonly byte universeCountForPortMax = 255;
    private readonly ushort universeNumberForPortMin = 1;
    private readonly ushort universeNumberForPortMax = 65535;

    public RalbenorOdeParametersViewModel(
        ViewModelServices services
    ) : base(services)
    {
    }

    public byte UniverseCountForPortMin => universeCountForPortMin;
    public byte UniverseCountForPortMax => universeCountForPortMax;
    public ushort UniverseNumberForPortMin => universeNumberForPortMin;
    public ushort UniverseNumberForPortMax => universeNumberForPortMax;

    /// <summary>
    /// The base builds the description with the shared fields, and the port values are then written
    /// onto that same object.
    /// </summary>
    public override RalbenorOdeDeviceDescription GetParameters(
    ) {
        var result = base.GetParameters();
        result.UniverseCountForPort1 = UniverseCountForPort1;
        result.UniverseCountForPort2 = UniverseCountForPort2;
        result.UniverseNumberForPort1 = UniverseNumberForPort1;
        result.UniverseNumberForPort2 = UniverseNumberForPort2;
        return result;
    }

    /// <summary>
    /// Guard throws ArgumentNullException on null before any field, base or port, is touched.
    /// </summary>
    public override void SetParameters(
        RalbenorOdeDeviceDescription parameters
    ) {
        Guard.IsNotNull(parameters);

        base.SetParameters(parameters);
        UniverseCountForPort1 = parameters.UniverseCountForPort1;
        UniverseCountForPort2 = parameters.UniverseCountForPort2;
        UniverseNumberForPort1 = parameters.UniverseNumberForPort1;
        UniverseNumberForPort2 = parameters.UniverseNumberForPort2;
    }
}

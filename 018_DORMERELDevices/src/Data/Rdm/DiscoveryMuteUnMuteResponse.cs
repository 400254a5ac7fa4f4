namespace DORMEREL.Devices.Data.Rdm;

/// <summary>
/// The response that signals that a number of devices have been muted
/// </summary>
public sealed record DiscoveryMuteUnMuteResponse
{
	/// <summary>
	/// Creates a new instance of the <see cref="DiscoveryMuteUnMuteResponse"/> class.
	/// </summary>
	/// <param name="ControlField">
	/// The control field
	/// </param>
	/// <param name="BindingUID">
	/// The binding uid
	/// </param>
	public DiscoveryMuteUnMuteResponse(ushort ControlField, UniqueBranchDescription BindingUID)
	{
		// The constructor parameters share the property names, so this. is needed to assign the
		// properties and not the parameters.
		this.ControlField = ControlField;
		this.BindingUID = BindingUID;
	}

	/// <summary>
	/// The control field
	/// </summary>
	public ushort ControlField { get; init; }

	/// <summary>
	/// The binding uid or the uid of the only remaining unmuted device
	/// </summary>
	public UniqueBranchDescription BindingUID { get; init; }

	/// <summary>
	/// Deconstructs this instance into its control field and binding uid.
	/// </summary>
	/// <param name="ControlField">
	/// The control field
	/// </param>
	/// <param name="BindingUID">
	/// The binding uid
	/// </param>
	public void Deconstruct(out ushort ControlField, out UniqueBranchDescription BindingUID)
	{
		// Supports positional deconstruction such as var (control, uid) = response, in the same
		// order as the constructor.
		ControlField = this.ControlField;
		BindingUID = this.BindingUID;
	}
}

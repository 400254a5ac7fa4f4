namespace DORMEREL.Devices.MessageHandlers.Rdm;

public sealed partial class ParameterDataExtractor
{
    /// <summary>
    /// Extracts the parameter data of <paramref name="parameterId"/> replies from the payloads that
    /// <paramref name="payloadExtractor"/> cuts out of the widget frames; the frames are found by its filter.
    /// </summary>
    public ParameterDataExtractor(IMessageDeviceHandler<byte[]> payloadExtractor, ushort parameterId)
        : base(payloadExtractor.Filter)
    {
        this.PayloadExtractor = payloadExtractor;
        this.ParameterId = parameterId;
    }
}

namespace RALBENOR.Data;

/// <summary>
/// Builds the next DMX frame from the faders and hands it to the output (the program's
/// <c>DmxFrameProvider</c>).
/// </summary>
public interface IDmxFrameProvider
{
    IDictionary<int, byte> GetDmxFrameData();
    void FillNextFrame();
    void UpdateNextFrame(int offset, byte value);
    void SendNextFrame();
    void Reset();
}

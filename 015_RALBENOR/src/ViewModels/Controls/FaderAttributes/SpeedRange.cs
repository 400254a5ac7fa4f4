namespace RALBENOR.ViewModels.Controls.FaderAttributes;

public readonly record struct SpeedRange (int Min, int Max, bool IsInverted) {
    /// <summary>
    /// Returns the point on the speed DMX axis which represents the normalized value (0.0 - 1.0).
    /// </summary>
    /// <param name="normalized">Normalized value between 0.0 and 1.0 inclusively</param>
    /// <returns>Speed DMX axis value</returns>
    public double ToDmx(double normalized) {
        // Inverted ranges map 0 to Max: for 0-255 inverted, 0.25 gives 255 - 63.75 = 191.25.
        if (IsInverted == false) {
            return Min + normalized * (Max - Min);
        } else {
            return Max - normalized * (Max - Min);
        }
    }

    /// <summary>
    /// Returns the relative position of the given DMX value on this range as a percentage. For example,
    /// given a non-inverted speed range of 0-255, a DMX value of 128 would return roughly 50.
    /// </summary>
    /// <param name="dmx">DMX value</param>
    /// <returns>Relative position of the given DMX value on this range in percent. 0.0 if a range is of zero length.</returns>
    public double ToPercent(int dmx) {
        // Avoids dividing by zero when Min equals Max, and rejects reversed ranges.
        if (Max <= Min)
            return 0.0;

        if (IsInverted == false) {
            // DMX values outside the range give results below 0 or above 100; nothing is clamped.
            return (double)(dmx - Min) / (Max - Min) * 100.0;
        } else {
            return (double)(Max - dmx) / (Max - Min) * 100.0;
        }
    }
}

namespace RALBENOR.Output.ProManaged.DinPixie.V2;

public static class DinPixieSerial
{
    /// <summary>
    ///     True when <paramref name="serial" /> carries a stamp: not whitespace, longer than
    ///     the revision field, and not only filler after it. A null, empty,
    ///     whitespace-only, or revision-only string is unstamped.
    /// </summary>
    public static bool IsStamped(string? serial)
        => !string.IsNullOrWhiteSpace(serial) && serial.Length > DinPixieConfigSave.RevisionFieldLength &&
           !serial.Skip(DinPixieConfigSave.RevisionFieldLength).All(c => c is '0' or ' ');

    /// <summary>
    ///     The canonical form of a serial: the revision prefix uppercased, the rest
    ///     lowercased.
    /// </summary>
    public static string Canonical(string serial)
    {
        ArgumentException.ThrowIfNullOrEmpty(serial);

        // Clamped so a serial shorter than the revision field is uppercased whole instead of
        // throwing.
        var head = Math.Min(DinPixieConfigSave.RevisionFieldLength, serial.Length);

        // Invariant casing keeps the result the same under any current culture.
        return serial[..head].ToUpperInvariant() + serial[head..].ToLowerInvariant();
    }

    /// <summary>
    ///     True when the serial is not empty and holds only ASCII letters and digits.
    /// </summary>
    public static bool IsPortableName(string? serial)
        => !string.IsNullOrEmpty(serial) && serial.All(char.IsAsciiLetterOrDigit);
}

namespace RALBENOR.Data;

public static class MacAddressHelper
{
    /// <summary>
    /// Returns MAC text as uppercase XX:XX:XX:XX:XX:XX where it can, for example
    /// "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF". Null or empty gives an empty string.
    /// </summary>
    public static string NormalizeMac(string mac)
    {
        if (string.IsNullOrEmpty(mac))
            return string.Empty;

        // Remove all separators
        string cleaned = mac.Replace(":", "").Replace("-", "").Replace(".", "");

        // If it's a valid 12-character hex string, normalize it
        if (cleaned.Length == 12 && cleaned.All(Uri.IsHexDigit))
        {
            // Convert to standard XX:XX:XX:XX:XX:XX format
            return string.Join(":", Enumerable.Range(0, 6).Select(i => cleaned.Substring(i * 2, 2).ToUpperInvariant()));
        }

        // Handle non-standard formats (short or decimal segments)
        // We use whichever separator is present '.' or ':'
        char targetSeparator = mac.Contains('.') ? '.' : ':';
        // Only one separator is used here, so a string mixing '.' and ':' will not split into six
        // parts.
        string[] parts = mac.Split(targetSeparator);

        if (parts.Length == 6)
        {
            // Detect segments written as decimal numbers of more than two digits
            bool isTruncated = parts.Any(p => p.Length > 2 && p.All(char.IsDigit));
            // Any hex letter means the parts are read as hex, not decimal.
            bool hasHex = parts.Any(p => p.Any(c => (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')));

            // Six decimal parts where at least one has three digits, e.g. "192.168.1.10.0.255",
            // become "C0:A8:01:0A:00:FF"; values above 255 are only padded.
            if (isTruncated && !hasHex)
            {
                // Case: decimal segments up to 255 are converted to two hex digits
                var padded = parts.Select(p =>
                    int.TryParse(p, out int val) && val >= 0 && val <= 255 ? val.ToString("X2") : p.PadLeft(2, '0').ToUpperInvariant());
                return string.Join(":", padded);
            }
            else
            {
                // Just ensure each part is at least 2 chars and uppercase
                var normalized = parts.Select(p => p.PadLeft(2, '0').ToUpperInvariant());
                // Short hex parts are padded, e.g. "a:b:c:d:e:f" becomes "0A:0B:0C:0D:0E:0F".
                return string.Join(":", normalized);
            }
        }

        // Anything else is uppercased but otherwise left as given.
        return mac.ToUpperInvariant(); // Fallback for unrecognized formats
    }

}

/*
 * Holds shared strings: a short channel label and Avalonia pseudo-class names used for styling.
 */
namespace RALBENOR.Avalonia;

public static class StringConstants
{
    public const string ChannelShort = "Ch";
    /// <summary>
    /// Each value keeps its leading colon, the form Avalonia pseudo-class selectors use.
    /// </summary>
    public static class PseudoClasses
    {
        public const string Error = ":error";
        public const string Horizontal = ":horizontal";
        public const string Midi = ":midi";
        public const string MidiLearn = ":midilearn";
        public const string Selected = ":selected";
        public const string Success = ":success";
        public const string Vertical = ":vertical";
    }

}

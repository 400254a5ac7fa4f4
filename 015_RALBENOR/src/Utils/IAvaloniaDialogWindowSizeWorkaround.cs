namespace RALBENOR.Utils
{
    /// <summary>
    /// A dialog window with a fixed size; FixWindowPositionWorkaround applies it.
    /// </summary>
    public interface IAvaloniaDialogWindowSizeWorkaround
    {
        double HardcodedHeight { get; }
        double HardcodedWidth { get; }
    }
}

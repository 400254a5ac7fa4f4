namespace RALBENOR.Data.Services;

/// <summary>What a test could see of a gesture the window itself delivered.</summary>
/// <param name="PressedOn">What the gesture started on.</param>
/// <param name="LetGoOver">What the pointer carried it to.</param>
/// <param name="HintAtPointer">What the view said the pointer was over mid-gesture.</param>
public sealed record UiDragOnto(
    UiElement PressedOn,
    UiElement LetGoOver,
    string? HintAtPointer);

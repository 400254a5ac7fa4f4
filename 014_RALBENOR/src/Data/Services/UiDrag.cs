namespace RALBENOR.Data.Services;

/// <summary>What a test said about a window drag that it is about to make.</summary>
/// <param name="Element">What the gesture is from and to.</param>
/// <param name="From">In the source view's own coordinates.</param>
/// <param name="To">In the target view's own coordinates.</param>
/// <param name="SelectionBefore">What the source said was selected before the gesture.</param>
/// <param name="SelectionAfter">What the source said was selected afterwards.</param>
public sealed record UiDrag(
    UiElement Element,
    UiPoint From,
    UiPoint To,
    UiPoint? SelectionBefore,
    UiPoint? SelectionAfter);

namespace RALBENOR.Mutations;

// Order a subscriber applies a paired bundle's two children in
public enum BundleDispatchOrder
{
    /// <summary>
    /// The show child is applied first.
    /// </summary>
    ShowFirst,
    /// <summary>
    /// The fixture child is applied first.
    /// </summary>
    FixtureFirst,
}

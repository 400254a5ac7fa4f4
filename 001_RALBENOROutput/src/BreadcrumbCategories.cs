namespace RALBENOR.Output;

/// <summary>The categories under which the output classes drop their analytics breadcrumbs.</summary>
public static class BreadcrumbCategories
{
    public const string OutputHub = nameof(OutputHub);
}

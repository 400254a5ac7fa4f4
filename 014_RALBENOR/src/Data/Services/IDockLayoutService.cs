using RALBENOR.Data.Models.Store.DockLayout;

namespace RALBENOR.Data.Services;

/// <summary>
/// Manages per-page dock layout. Each page has a DockPageLayout that captures zone visibility,
/// widths and expanded panels.
/// </summary>
public interface IDockLayoutService
{
    /// <summary>Returns the layout for the given page.</summary>
    DockPageLayout GetPageLayout(string pageId);

    /// <summary>Saves the layout for a page.</summary>
    void SavePageLayout(DockPageLayout layout);

    /// <summary>
    /// Resets the layout for the given page back to its default.
    /// </summary>
    DockPageLayout ResetPageLayout(string pageId);

    /// <summary>
    /// Registers a default layout for a page.
    /// </summary>
    void RegisterDefaultLayout(string pageId, DockPageLayout defaultLayout);

    /// <summary>
    /// Flushes any pending layout change to the state store.
    /// </summary>
    void Flush();
}

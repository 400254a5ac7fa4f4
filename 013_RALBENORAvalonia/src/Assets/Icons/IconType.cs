/*
 * Each icon value carries a string asset key in its Description attribute, separate from the
 * member name. A lookup that reads the attribute gets the key. Some members share a key, so going
 * from a key back to a member is not one-to-one.
 */
using System.ComponentModel;

namespace RALBENOR.Avalonia.Assets.Icons;

public enum IconType
{
    /// <summary>
    /// None still carries a real icon key, not an empty one.
    /// </summary>
    [Description("circle_line_d")]
    None,
    [Description("display_touchmonitor4_4")]
    DisplayDesktopActive,
    [Description("display_touchmonitor4_1")]
    DisplayDesktopEnabled,
    [Description("display_touchmonitor4_3")]
    DisplayDesktopDisabled,
    [Description("display_laptop2_4")]
    DisplayLaptopActive,
    [Description("display_laptop2_2")]
    DisplayLaptopEnabled,
    /// <summary>
    /// This has the same key as DisplayLaptopEnabled, so the two members name one asset.
    /// </summary>
    [Description("display_laptop2_2")]
    DisplayLaptopDisabled,
    [Description("cinema_film_projector_4")]
    DisplayProjectorActive,
    [Description("cinema_film_projector_1")]
    DisplayProjectorEnabled,
    /// <summary>
    /// This has the same key as DisplayProjectorEnabled.
    /// </summary>
    [Description("cinema_film_projector_1")]
    DisplayProjectorDisabled,
    [Description("display_touchmonitor4")]
    DisplayMonitor,
    [Description("display_laptop2")]
    DisplayLaptop,
    [Description("cinema_film_projector_3")]
    DisplayProjector,
    [Description("grid_3_3_d")]
    PixelArrangersArrangementCircle,
    [Description("grid_3_3")]
    PixelArrangersArrangementGrid,
    [Description("grid_3_3_c")]
    PixelArrangersArrangementLine,
    [Description("grid_3_3_b")]
    PixelArrangersArrangementNone,
    [Description("table_2_d")]
    GroupHeaderIconsColumn,
    [Description("ui_grid_2_c_d")]
    GroupHeaderIconsList,
    [Description("arrows_circle_spin_left")]
    GroupHeaderIconsReturnArrow,
    [Description("3d_perspective_2")]
    VisualiserPerspective,
    [Description("3d_perspective_2_z")]
    VisualiserGrid,
    [Description("up_2backslider")]
    ViewFaders,
    [Description("equipment_cinema_light_stage_3_e")]
    ViewMovingHead
}

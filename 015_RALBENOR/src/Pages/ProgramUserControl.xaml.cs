/*
 * Part of the control class: two static helpers that build a boolean-to-icon-class converter and a
 * horizontal stack panel.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using RALBENOR.Pages.Converters;

namespace RALBENOR.Pages
{
    public partial class ProgramUserControl : UserControl
    {
        /// <summary>
        /// Maps true to the solid star class string and false to the regular star string; each call
        /// returns a new converter.
        /// </summary>
        private static BooleanToStringConverter CreateFavoriteIconConverter()
        {
            return new BooleanToStringConverter
            {
                ValueForFalse = "fa-regular fa-star",
                ValueForTrue = "fa-solid fa-star"
            };
        }

        /// <summary>
        /// Returns a new panel on each call that lays children left to right, 4 units apart.
        /// </summary>
        private static StackPanel CreateHorizontalItemsPanel()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4d
            };
        }
    }
}

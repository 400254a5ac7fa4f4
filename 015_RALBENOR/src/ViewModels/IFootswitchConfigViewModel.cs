/*
 * Exposes one footswitch's settings for binding: its type, its single-click, double-click and
 * click-and-hold actions, its config, and a read-only channel index.
 */
namespace RALBENOR.ViewModels
{
    using System.ComponentModel;
    using RALBENOR.Data.Footswitch;

    public interface IFootswitchConfigViewModel : INotifyPropertyChanged
    {
        string ClickAndHoldAction { get; set; }

        FootswitchConfig Config { get; set; }

        string DoubleClickAction { get; set; }

        string SelectedType { get; set; }

        string SingleClickAction { get; set; }

        int ChannelIndex { get; }
    }
}

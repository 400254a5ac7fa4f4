using Avalonia.Controls;

namespace RALBENOR.Pages;

/// <summary>
/// The Art-Net receive page: shows what the Art-Net input device receives, through its view model
/// (<see cref="RALBENOR.ViewModels.IArtNetDmxReceivePageViewModel"/>) as the data context.
/// </summary>
public partial class ArtNetDmxReceivePage : UserControl
{
    public ArtNetDmxReceivePage()
    {
        InitializeComponent();
    }
}

/*
 * Tests ColorManager without any UI. A recording IColorClient captures each ColorsUpdated call.
 * The tests check that HSL picks become RGB colours and normalized triples, and that clients hear
 * of them only when NotifyClients runs.
 */
using System.Drawing;
using RALBENOR.Avalonia.Views.Controls.ColorTools;
using Xunit;

namespace RALBENOR.Tests.Controls;

public class ColorToolsTests
{
    /// <summary>
    /// Keeps each notification's low colour, high colour and low normalized triple in Updates, and
    /// the high normalized triple in its own list.
    /// </summary>
    private sealed class Client : IColorClient
    {
        public List<(Color Low, Color Hi, (double, double, double) LowN)> Updates { get; } = new();
        public List<(double, double, double)> HiNormalized { get; } = new();

        public void ColorsUpdated(Color lowColor, Color hiColor, (double red, double green, double blue) lowNormalized,
            (double red, double green, double blue) hiNormalized)
        {
            Updates.Add((lowColor, hiColor, lowNormalized));
            HiNormalized.Add(hiNormalized);
        }
    }

    [Fact]
    public void ColorManager_HslPicksBecomeRgbAndReachEveryClientOnNotify()
    {
        var manager = new ColorManager { LowCurrentColor = Color.FromArgb(255, 0, 0, 0) };
        var client = new Client();
        manager.AddClient(client, null!);

        manager.SetLowColorFromHsl(120, 1, 0.5);
        manager.SetHiColorFromHsl(240, 1, 0.75);
        // Setting colours alone notifies no client.
        Assert.Empty(client.Updates);
        manager.NotifyClients();

        var (low, hi, lowN) = Assert.Single(client.Updates);
        Assert.Equal((255, 0, 255, 0), (low.A, low.R, low.G, low.B));
        // HSL 240, 1, 0.75 gives a chroma of (1 - |2·0.75 - 1|)·1 = 0.5 and a lightness offset of
        // 0.75 - 0.25 = 0.5. So blue is 1.0, giving 255, and red and green are 0.5, giving 127.5,
        // which rounds to 128.
        Assert.Equal((128, 128, 255), (hi.R, hi.G, hi.B));
        Assert.Equal((0d, 1d, 0d), lowN);
    }

    [Fact]
    public void ColorManager_AColourSetDirectlyReachesClientsWithItsOwnNormalizedValues()
    {
        var manager = new ColorManager { LowCurrentColor = Color.FromArgb(255, 0, 0, 0) };
        var client = new Client();
        manager.AddClient(client);
        manager.SetHiColorFromHsl(240, 1, 0.5);

        // As the wheel's UpdateColors sets the picker's colours, then a drag moves the low cursor.
        manager.HiCurrentColor = Color.FromArgb(255, 255, 0, 0);
        manager.SetLowColorFromHsl(120, 1, 0.5);
        manager.NotifyClients();

        // The high triple follows the red set directly after the blue HSL pick, not the blue
        // itself.
        Assert.Equal((1d, 0d, 0d), Assert.Single(client.HiNormalized));
    }
}

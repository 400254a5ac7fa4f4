/*
 * Builds theme-bound warning backgrounds and updates the quick-start hardware panels.
 * UpdateHardwareChecks can start the render service and test whether 3D drawing is supported, then
 * shows either the checks panel or the 3D warning. An epoch counter drops results from calls that
 * a newer call has overtaken, and _lastPreview skips repeat updates.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using RALBENOR.Rendering.Services;
using Microsoft.Extensions.DependencyInjection;

namespace RALBENOR.Pages.Controls;

public partial class EmptyShowQuickStart : UserControl
{
    private void ApplyWarningBrushes()
    {
        Av3DWarning.Background = CreateThemeBrush("Neutral.700");
        ZenhanceWarning.Background = CreateThemeBrush("Green.600");
        ComplexSceneWarning.Background = CreateThemeBrush("Green.500", 0.45);
    }

    private SolidColorBrush CreateThemeBrush(string resourceKey, double opacity = 1.0)
    {
        // The colour follows the theme resource, so a theme change recolours the brush; a missing
        // or non-Color resource gives default Color.
        var brush = new SolidColorBrush { Opacity = opacity };
        brush.Bind(SolidColorBrush.ColorProperty,
            this.GetResourceObservable(resourceKey, value => value is Color color ? color : default(Color)));
        return brush;
    }

    private static Border CreateTransparentBorder()
    {
        var border = new Border();
        // Template priority lets styles or local values override this fully transparent
        // background.
        border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        return border;
    }

    private async Task UpdateHardwareChecks(bool probeRenderer)
    {
        // After the await, a changed counter means a newer call started, so this stale result is
        // discarded.
        ++_updateHardwareChecksEpoch;
        var epoch = _updateHardwareChecksEpoch;
        // Stays false when probing is skipped or throws, which shows the 3D warning.
        var preview3d = false;
        if (probeRenderer)
        {
            var multi = App.Services!.GetRequiredService<IMultiCanvasRenderService>();
            try
            {
                await multi.InitializeAsync();
                preview3d = ObveZa.Stage3DView.CanDrawOn(multi.RhiEngine.Rhi);
            }
            catch (Exception)
            {
            }
        }

        if (epoch != _updateHardwareChecksEpoch)
        {
            return;
        }

        // The panels are left alone when the control is detached or the result equals the last
        // applied one.
        if (VisualRoot == null || preview3d == _lastPreview)
        {
            return;
        }

        _lastPreview = preview3d;

        if (preview3d)
        {
            Update3D();
            Av3DWarning.IsVisible = false;
            HwChecks.IsVisible = true;
        }
        else
        {
            HwChecks.IsVisible = false;
            Av3DWarning.IsVisible = true;
            Update3D();
        }
        
        // Runs only when the 3D result changed.
        UpdateZenhance();
    }
}

/*
 * Builds two controls in code: a content presenter that takes padding, horizontal alignment,
 * content and content template from its templated parent, and a text block showing the data
 * context's Translation value.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;

namespace RALBENOR.Pages.Controls;

public partial class UpdatesControl : UserControl
{
    private static Control BuildContentPresenter()
    {
        var presenter = new ContentPresenter();
        // Template bindings resolve only when this presenter sits inside a control template, so it
        // must be used as template content.
        presenter[!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
        presenter[!ContentPresenter.HorizontalContentAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty);
        // Alpha 00 makes the brush fully transparent, yet a non-null background keeps the whole
        // area hit-testable; Template priority lets styles or local values override it.
        presenter.SetValue(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        presenter[!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
        presenter[!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
        return presenter;
    }

    private static Control BuildTranslationText()
    {
        var textBlock = new TextBlock();
        // The path resolves against the inherited data context.
        textBlock[!TextBlock.TextProperty] = new Binding("Translation");
        return textBlock;
    }
}

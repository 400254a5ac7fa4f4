/*
 * Internal contract for a host that activates a header button from a source control.
 */
using Avalonia.Controls;

namespace RALBENOR.Avalonia.Views;

internal interface IHeaderButtonHost
{
    void ActivateHeaderButton(HeaderButtonViewModel button, Control source);
}

/*
 * Holds one DMX input's fixed number plus a title, summary and presence flag whose generated
 * properties notify bound views.
 */
using ReactiveUI.SourceGenerators;

namespace RALBENOR.ViewModels.DinPixieV2;

public sealed partial class DinPixieV2DmxInputViewModel : ReactiveUI.ReactiveObject
{
	public int Input { get; }

	[Reactive]
	private string? _title;

	[Reactive]
	private string? _summary;

	[Reactive]
	private bool _isPresent;

	public DinPixieV2DmxInputViewModel(int input, string title)
	{
		Input = input;
		// Sets the field directly, so construction raises no change notification.
		_title = title;
	}
}

namespace RALBENOR.ViewModels;

/// <summary>
/// A view model that shows a message line to the user, set directly or from any thread through
/// <see cref="SetMessageAsync"/>.
/// </summary>
public interface IUserMessageViewModel
{
    string Message { get; set; }

    Task SetMessageAsync(string message, CancellationToken cancellationToken);
}

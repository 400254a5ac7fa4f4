/// <summary>
/// Exposes a length, two capability flags, and a call that takes a target and arguments.
/// </summary>
internal interface IInvocable
{
    long Length { get; }

    bool IsReadOnly { get; }

    bool IsFixedSize { get; }

    object Invoke(object target, object[] args);
}

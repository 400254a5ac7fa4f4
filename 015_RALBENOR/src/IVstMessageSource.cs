namespace RALBENOR;

/// <summary>
/// A source of VST plugin parameter changes, answering which value the program holds for a parameter.
/// </summary>
public interface IVstMessageSource
{
    /// <summary>Called with the parameter id and its new value when the plugin changes a parameter.</summary>
    Action<ushort, byte>? ParameterHandler { get; set; }

    /// <summary>Asked for the value the program holds for a parameter id; null when it holds none.</summary>
    Func<ushort, byte?>? HeldValue { get; set; }
}

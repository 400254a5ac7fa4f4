using RALBENOR.Output.Models;

namespace RALBENOR.Output.ProManaged.StandaloneShow;

/// <summary>
///     Represents the result of a standalone show header read operation; contains the parsed header (if valid) and a
///     high-level status describing the outcome of parsing.
/// </summary>
public sealed record StandaloneShowHeaderReadResult
{
    /// <summary>
    /// Only the factory methods can build a result, so Parameters is set only for Valid and
    /// Diagnostic only for Malformed.
    /// </summary>
    private StandaloneShowHeaderReadResult(StandaloneShowHeaderStatus status, IEshowParameters? parameters, string? diagnostic)
    {
        Status = status;
        Parameters = parameters;
        Diagnostic = diagnostic;
    }

    public StandaloneShowHeaderStatus Status { get; }
    public IEshowParameters? Parameters { get; }
    public string? Diagnostic { get; }

    public static StandaloneShowHeaderReadResult Valid(IEshowParameters parameters)
    {
        return new(StandaloneShowHeaderStatus.Valid, parameters, null);
    }
    /// <summary>
    /// Empty means the buffer held only padding bytes: no show stored, which is not an error.
    /// </summary>
    public static StandaloneShowHeaderReadResult Empty()
    {
        return new(StandaloneShowHeaderStatus.Empty, null, null);
    }

    /// <summary>
    /// The diagnostic is the reason given by the parser, such as a length or version mismatch.
    /// </summary>
    public static StandaloneShowHeaderReadResult Malformed(string diagnostic)
    {
        return new(StandaloneShowHeaderStatus.Malformed, null, diagnostic);
    }
}

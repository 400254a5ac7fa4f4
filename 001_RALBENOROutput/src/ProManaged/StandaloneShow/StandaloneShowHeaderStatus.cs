namespace RALBENOR.Output.ProManaged.StandaloneShow;

public enum StandaloneShowHeaderStatus
{
  /// <summary>There is a header with parameters in it.</summary>
  Valid,

  /// <summary>There is no header at all.</summary>
  Empty,

  /// <summary>There is a header there, but nothing in it can be used as parameters.</summary>
  Malformed,
}

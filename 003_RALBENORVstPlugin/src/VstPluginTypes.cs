namespace RALBENOR.VstPlugin;

/// <summary>A bank/program pick made in the plugin (indices into the show's banks and programs).</summary>
public readonly record struct VstProgramPick(int Bank, int Program);

/// <summary>A plugin that said hello (<paramref name="IsCompatible"/> true) or one whose protocol major did not match.</summary>
public readonly record struct ConnectedPlugin(string SourceId, bool IsCompatible);

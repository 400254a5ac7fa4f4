namespace RALBENOR.Avalonia.Models.LedMapping;

/// <summary>
/// A user scene given by its name and its ISF (Interactive Shader Format) shader text, as the
/// add-ISF-scene dialog creates it. Both are stored as given.
/// </summary>
public sealed class IsfSceneDescription
{
    public IsfSceneDescription(string name, string isf)
    {
        Name = name;
        Isf = isf;
    }

    public string Name { get; }
    public string Isf { get; }
}

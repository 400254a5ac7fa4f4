/*
 * Holds a scene's name and its Isf text as two settable strings, both starting empty instead of
 * null.
 */
namespace RALBENOR.Data.Models.Store;

public sealed class IsfSceneDescriptionStore
{
    private string name = string.Empty;
    private string isf = string.Empty;

    public string Name
    {
        get => name;
        set => name = value;
    }

    public string Isf
    {
        get => isf;
        set => isf = value;
    }
}

namespace RALBENOR.Rendering.Core;

/// <summary>How the contributions of several canvases to one LED are combined.</summary>
public enum LedMergeMode
{
    Or,
    Max,
    Last,
    Replace,
    Average,
    Additive,
}

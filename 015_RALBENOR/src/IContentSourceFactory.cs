using RALBENOR.Rendering.Abstractions;
using RALBENOR.Data.Models.LedMapping;

namespace RALBENOR;

/// <summary>Creates the content source that renders a scene description.</summary>
public interface IContentSourceFactory
{
    IContentSource CreateContentSource(ISceneDescription description);
}

namespace RALBENOR.GDTF.Enums;

/// <summary>
/// Primitive shape of a GDTF model.
/// </summary>
public enum PrimitiveType
{
    Undefined,
    Cube,
    Cylinder,
    Sphere,
    Base,
    Yoke,
    Head,
    Scanner,
    Conventional,
    Pigtail,
    Plane
}

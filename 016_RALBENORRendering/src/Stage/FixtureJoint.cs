/*
 * Joints of a fixture: root, yoke and head; Root is the default.
 */
namespace RALBENOR.Rendering.Stage;

public enum FixtureJoint
{
    Root,
    Yoke,
    Head,
}

/*
 * Reads a GLB stream into one of three fixture models: the truss, the deck or the stage floor.
 * Each loader flattens the scene's nodes and looks up the named nodes it needs; Require then
 * raises one error listing any that came back null. Each loader then checks its layout rules,
 * reads float properties from an anchor node and gathers the joint parts under each key node.
 * Offsets between joints come from world-matrix translations, so they are in the asset's world
 * space.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>
/// Loads the rigged fixture nodes as RALBENOR's animatable geometry.
/// </summary>
public static class GltfBlockModels
{
    private const float UnitScale = 0.01f;

    public static TrussModel LoadTruss(Stream glb)
    {
        List<SharpGLTF.Schema2.Node> nodes = GltfSceneHelpers.FlattenScene(GltfSceneHelpers.LoadModel(glb));
        SharpGLTF.Schema2.Node collar = RequiredNode(nodes, "TrussCollar");
        SharpGLTF.Schema2.Node donut = RequiredNode(nodes, "TrussDonut");
        SharpGLTF.Schema2.Node centrePole = RequiredNode(nodes, "TrussCentrePole");
        SharpGLTF.Schema2.Node rightArm = RequiredNode(nodes, "TrussRightArm");
        SharpGLTF.Schema2.Node leftArm = RequiredNode(nodes, "TrussLeftArm");
        SharpGLTF.Schema2.Node leftLamp = RequiredNode(nodes, "TrussLeftLamp");
        // The nodes are checked together after all lookups, so a single exception names every
        // missing node rather than only the first.
        Require(
            "Truss",
            ("TrussCollar", collar),
            ("TrussDonut", donut),
            ("TrussCentrePole", centrePole),
            ("TrussRightArm", rightArm),
            ("TrussLeftArm", leftArm),
            ("TrussLeftLamp", leftLamp));

        // The arm and lamp offsets below are measured from these parent nodes, which is why each
        // child must lie inside its parent's subtree.
        GltfSceneHelpers.ThrowIfFalse(
            GltfSceneHelpers.IsWithinSubtree(rightArm, centrePole),
            "TrussRightArm must sit inside the TrussCentrePole subtree");
        GltfSceneHelpers.ThrowIfFalse(
            GltfSceneHelpers.IsWithinSubtree(leftLamp, leftArm),
            "TrussLeftLamp must sit inside the TrussLeftArm subtree");
        // An offset is the child's world translation minus the parent's: a right arm at (0, 10, 2)
        // under a pole at (0, 8, 0) gives (0, 2, 2). Unit scale and reach both come from custom
        // properties on the collar node.
        return new TrussModel(collar.Name, GltfSceneHelpers.ReadFloat(collar, "unitScale"),
            GltfSceneHelpers.CollectJointParts(nodes, donut), GltfSceneHelpers.CollectJointParts(nodes, centrePole),
            rightArm.WorldMatrix.Translation - centrePole.WorldMatrix.Translation,
            GltfSceneHelpers.CollectJointParts(nodes, leftArm),
            leftLamp.WorldMatrix.Translation - leftArm.WorldMatrix.Translation,
            GltfSceneHelpers.ReadFloat(collar, "reach"));
    }

    public static DeckModel LoadDeck(Stream glb)
    {
        List<SharpGLTF.Schema2.Node> nodes = GltfSceneHelpers.FlattenScene(GltfSceneHelpers.LoadModel(glb));
        SharpGLTF.Schema2.Node feet = RequiredNode(nodes, "DeckFeet");
        SharpGLTF.Schema2.Node jaws = RequiredNode(nodes, "DeckGrabberJaws");
        SharpGLTF.Schema2.Node lGrabber = RequiredNode(nodes, "DeckLGrabber");
        SharpGLTF.Schema2.Node rGrabber = RequiredNode(nodes, "DeckRGrabber");
        SharpGLTF.Schema2.Node mPlate = RequiredNode(nodes, "DeckMPlate");
        Require(
            "Deck",
            ("DeckFeet", feet),
            ("DeckGrabberJaws", jaws),
            ("DeckLGrabber", lGrabber),
            ("DeckRGrabber", rGrabber),
            ("DeckMPlate", mPlate));

        // Collected once, so the same parts feed both the bounds check and the deck model.
        ImmutableArray<FixturePart> lGrabberParts = GltfSceneHelpers.CollectJointParts(nodes, lGrabber);
        FixtureBounds grabberBounds = FixtureBounds.Empty;
        foreach (FixturePart part in lGrabberParts)
        {
            grabberBounds = grabberBounds.Including(part.Mesh);
        }

        // Both ends allow 0.001 of slack: a top at Y=0.0004 and a bottom at Y=-1.0008 pass. With
        // no grabber parts the bounds stay Empty, whose Max.Y is float.MinValue, so the check
        // fails.
        bool hangsFromOrigin = MathF.Abs(grabberBounds.Max.Y) <= 1e-3f &&
            MathF.Abs(grabberBounds.Min.Y + 1f) <= 1e-3f;
        GltfSceneHelpers.ThrowIfFalse(
            hangsFromOrigin,
            $"DeckLGrabber must hang one unit below Y=0, but its top is {grabberBounds.Max.Y:F3} and its bottom {grabberBounds.Min.Y:F3}.");
        // The deck's footprint is a Vector2 of the feet node's sizeX and sizeZ properties. Unit
        // scale and gap come from the same node.
        return new DeckModel(feet.Name,
            new Vector2(GltfSceneHelpers.ReadFloat(feet, "sizeX"), GltfSceneHelpers.ReadFloat(feet, "sizeZ")),
            GltfSceneHelpers.ReadFloat(feet, "unitScale"), GltfSceneHelpers.ReadFloat(feet, "gap"),
            GltfSceneHelpers.CollectJointParts(nodes, jaws), lGrabberParts,
            GltfSceneHelpers.CollectJointParts(nodes, rGrabber), GltfSceneHelpers.CollectJointParts(nodes, mPlate));
    }

    public static FloorModel LoadFloor(Stream glb)
    {
        List<SharpGLTF.Schema2.Node> nodes = GltfSceneHelpers.FlattenScene(GltfSceneHelpers.LoadModel(glb));
        SharpGLTF.Schema2.Node plate = RequiredNode(nodes, "StageFloor");
        Require("Floor", ("StageFloor", plate));
        return new FloorModel(plate.Name, GltfSceneHelpers.ReadFloat(plate, "unitScale"),
            GltfSceneHelpers.CollectJointParts(nodes, plate));
    }

    private static SharpGLTF.Schema2.Node RequiredNode(List<SharpGLTF.Schema2.Node> nodes, string name) =>
        GltfSceneHelpers.FindUniqueNode(nodes, name, "Stage");

    /// <summary>
    /// Takes pairs of name and node, where null stands for a lookup that found nothing. The error
    /// message joins the missing names with commas.
    /// </summary>
    private static void Require(string fixture, params (string Name, SharpGLTF.Schema2.Node? Node)[] nodes)
    {
        List<string> missing = [];
        foreach ((string name, SharpGLTF.Schema2.Node? node) in nodes)
        {
            if (node == null)
            {
                missing.Add(name);
            }
        }

        bool hasAllNodes = missing.Count == 0;
        GltfSceneHelpers.ThrowIfFalse(
            hasAllNodes,
            $"The {fixture} fixture asset is missing named nodes: {string.Join(", ", missing)}.");
    }
}

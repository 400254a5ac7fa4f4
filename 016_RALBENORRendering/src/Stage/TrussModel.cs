using System.Collections.Immutable;
using System.Numerics;

namespace RALBENOR.Rendering.Stage;

/// <summary>Everything a rigged truss section draws with, as parsed from glTF before any of it reaches the GPU.</summary>
/// <remarks>The connectors' shape, and where a clamp or omega connector sits between one section and the next, is read straight off the model's extensions, so swapping ours for another of the same kind does not mean recompiling.</remarks>
public sealed class TrussModel
{
    /// <summary>
    /// Lazy so the built-in meshes are only generated when something asks for them, and then only
    /// once.
    /// </summary>
    private static readonly Lazy<TrussModel> Built = new(static () =>
    {
        ImmutableArray<FixturePart> frame = [new FixturePart("frame", StageMeshes.TrussSection())];
        ImmutableArray<FixturePart> connector = [new FixturePart("connector", StageMeshes.TrussMount())];
        // The built-in model uses the same connector and hang point for clamp and omega mounts,
        // with no omega spacing.
        var top = new Vector3(0f, 1f, 0f);
        return new TrussModel(
            "built-in",
            StageMeshes.TrussSectionLength,
            frame,
            connector,
            top,
            connector,
            top);
    });

    /// <param name="name">The truss's name, for an error message to say which model a section was asked from.</param>
    /// <param name="sectionLength">How long a straight section is, in stage metres along the direction it runs.</param>
    /// <param name="section">What a section is drawn with, centred on the origin and running along X, all of it weighed against a single Size.</param>
    /// <param name="clamp">What a clamp connector is drawn with, centred on the origin and sitting level with the bar's surface.</param>
    /// <param name="hang">Where a truss hangs from, as a fixture attaches, relative to any of the bar's own components. (0, 1, 0) for the bar's top, the middle of its cross section.</param>
    /// <param name="omega">What an omega connector is drawn with, centred on the origin.</param>
    /// <param name="omegaHang">Where an omega truss hangs from, relative to any of the bar's own components. (0, 1, 0) for the bar's top, the middle of its cross section.</param>
    /// <param name="omegaSpacing">How far two bars joined at an omega connector stand apart, from the centre of one to the centre of the other. Zero for an omega connector that sits level with the bars it joins.</param>
    public TrussModel(string name, float sectionLength, ImmutableArray<FixturePart> section, ImmutableArray<FixturePart> clamp, Vector3 hang, ImmutableArray<FixturePart> omega, Vector3 omegaHang, float omegaSpacing = 0f)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // The negated comparison rejects NaN as well as zero and negatives; infinity is excluded
        // separately.
        if (!(sectionLength > 0f) || !float.IsFinite(sectionLength))
        {
            throw new ArgumentOutOfRangeException(nameof(sectionLength), sectionLength, "A truss's sections run along a straight axis, so they have to be a finite length to stand between.");
        }

        // Checked before anything is merged, so an empty or default part list raises a named
        // ArgumentException instead of failing inside the merge.
        ValidateBatches(name, section, nameof(section));
        ValidateBatches(name, clamp, nameof(clamp));
        ValidateBatches(name, omega, nameof(omega));

        Name = name;
        SectionLength = sectionLength;
        SectionBatches = FixtureMerger.MergeFixtureParts(section);
        ClampBatches = FixtureMerger.MergeFixtureParts(clamp);
        OmegaBatches = FixtureMerger.MergeFixtureParts(omega);
        Hang = hang;
        OmegaHang = omegaHang;
        // A NaN, infinite, zero or negative spacing falls back to 0, meaning the omega connector
        // sits level with its bars, instead of throwing.
        OmegaSpacing = float.IsFinite(omegaSpacing) && omegaSpacing > 0f ? omegaSpacing : 0f;

        // Taken from the raw section parts, not the merged batches, as the largest absolute Y or Z
        // of any vertex. Example: vertices reaching Y 0.15 and Z -0.2 give 0.2. X is skipped
        // because sections run along X.
        float half = 0f;
        foreach (FixturePart part in section)
        {
            foreach (Vector3 position in part.Mesh.Positions)
            {
                half = MathF.Max(half, MathF.Max(MathF.Abs(position.Y), MathF.Abs(position.Z)));
            }
        }

        CrossHalfSize = half;
    }

    /// <summary>What a truss is built as, and where it hangs, when no model has been loaded.</summary>
    public static TrussModel BuiltIn => Built.Value;

    /// <summary>The truss's name, as the editor lists its models.</summary>
    public string Name { get; }

    /// <summary>How long a straight section is, in stage metres along the direction it runs.</summary>
    public float SectionLength { get; }

    /// <summary>What a section is drawn with.</summary>
    public ImmutableArray<FixturePart> SectionBatches { get; }

    /// <summary>What a clamp connector is drawn with.</summary>
    public ImmutableArray<FixturePart> ClampBatches { get; }

    /// <summary>What an omega connector is drawn with.</summary>
    public ImmutableArray<FixturePart> OmegaBatches { get; }

    /// <summary>Where a truss hangs from, as a fixture attaches.</summary>
    public Vector3 Hang { get; }

    /// <summary>Where an omega truss hangs from, as a fixture attaches.</summary>
    public Vector3 OmegaHang { get; }

    /// <summary>How far two bars joined at an omega connector stand apart.</summary>
    public float OmegaSpacing { get; }

    /// <summary>How far from the centre of the bar the section reaches, straight along the axes the run is not along.</summary>
    /// <remarks>Exposed so the editor can lay a bar out about a straight run through its middle without compiling the model to find the figure itself.</remarks>
    public float CrossHalfSize { get; }

    /// <summary>What a mounting kind is drawn with, since an omega connector is a mounting kind the same as a clamp is.</summary>
    public ImmutableArray<FixturePart> Batches(TrussMountKind kind) => kind == TrussMountKind.Omega ? OmegaBatches : ClampBatches;

    /// <summary>Where a truss hangs from, as a fixture attaches, for a mounting kind where it matters.</summary>
    public Vector3 HangFor(TrussMountKind kind) => kind == TrussMountKind.Omega ? OmegaHang : Hang;

    /// <summary>The truss's name.</summary>
    public override string ToString() => Name;

    internal static void ValidateBatches(string name, ImmutableArray<FixturePart> parts, string what)
    {
        // IsDefaultOrEmpty also catches an uninitialised ImmutableArray, which would throw if it
        // were enumerated.
        if (parts.IsDefaultOrEmpty)
        {
            throw new ArgumentException($"A truss has to be drawn as something, so \"{name}\" needs a {what} to build out of.", what);
        }
    }

}

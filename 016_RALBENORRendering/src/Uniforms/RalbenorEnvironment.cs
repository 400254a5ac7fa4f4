namespace RALBENOR.Rendering.Uniforms;

// How fast scene time runs against the wall clock: 1 is real time; setting it slows or speeds every scene at once.
public static class RalbenorEnvironment
{
    public static double TimeScale { get; set; } = 1.0;
}

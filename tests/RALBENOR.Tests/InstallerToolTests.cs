/*
 * Runs the installer tool's non-public static Main through reflection against folders in a fresh
 * temporary directory, which Dispose deletes along with everything under it. The tests expect Main
 * to mirror a source tree into a target: files are overwritten, extra files and folders are
 * removed, and a file and a folder of the same name replace each other. Main returns 0 on success
 * and 1 when arguments are missing or the source does not exist.
 */
extern alias Installer;
using System.Reflection;
using Xunit;

namespace RALBENOR.Tests;

public class InstallerToolTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("ralbenor-installer-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// The extern alias reaches the installer assembly's Program type. Main takes the argument
    /// array as its single parameter, and its boxed int result is unboxed.
    /// </summary>
    private static int RunMain(params string[] args) =>
        (int)typeof(Installer::Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object[] { args })!;

    [Fact]
    public void Main_MirrorsSourceIntoTarget()
    {
        var source = Path.Combine(_root, "src");
        var target = Path.Combine(_root, "dst");
        Directory.CreateDirectory(Path.Combine(source, "Contents", "MacOS"));
        File.WriteAllText(Path.Combine(source, "Info.plist"), "new");
        File.WriteAllText(Path.Combine(source, "Contents", "MacOS", "plugin"), "binary");
        Directory.CreateDirectory(Path.Combine(target, "Stale"));
        File.WriteAllText(Path.Combine(target, "Info.plist"), "old");
        File.WriteAllText(Path.Combine(target, "leftover.txt"), "x");

        Assert.Equal(0, RunMain(source, target));

        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "Info.plist")));
        Assert.Equal("binary", File.ReadAllText(Path.Combine(target, "Contents", "MacOS", "plugin")));
        Assert.False(File.Exists(Path.Combine(target, "leftover.txt")));
        Assert.False(Directory.Exists(Path.Combine(target, "Stale")));
    }

    [Fact]
    public void Main_ReplacesAFolderByAFileAndAFileByAFolderOfTheSameName()
    {
        var source = Path.Combine(_root, "src");
        var target = Path.Combine(_root, "dst");
        Directory.CreateDirectory(Path.Combine(source, "Resources"));
        File.WriteAllText(Path.Combine(source, "Resources", "icon"), "png");
        File.WriteAllText(Path.Combine(source, "plugin"), "binary");
        Directory.CreateDirectory(Path.Combine(target, "plugin"));
        File.WriteAllText(Path.Combine(target, "Resources"), "old");

        Assert.Equal(0, RunMain(source, target));

        Assert.Equal("binary", File.ReadAllText(Path.Combine(target, "plugin")));
        Assert.Equal("png", File.ReadAllText(Path.Combine(target, "Resources", "icon")));
    }

    [Fact]
    public void Main_FailsOnMissingArgumentsOrSource()
    {
        Assert.Equal(1, RunMain(_root));
        Assert.Equal(1, RunMain(Path.Combine(_root, "missing"), Path.Combine(_root, "dst")));
        // A failed run leaves no target folder behind.
        Assert.False(Directory.Exists(Path.Combine(_root, "dst")));
    }
}

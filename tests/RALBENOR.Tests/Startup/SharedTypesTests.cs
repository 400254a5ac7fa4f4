using RALBENOR.Utils;
using Xunit;

namespace RALBENOR.Tests.Startup;

/// <summary>Repair of show folder names that do not open on Windows.</summary>
public class SharedTypesTests : IDisposable
{
    private readonly string _show = Directory.CreateTempSubdirectory("ralbenor-show-").FullName;

    public void Dispose() => Directory.Delete(_show, recursive: true);

    [Fact]
    public void FolderNameRepair_RenamesToTheWindowsName_NextFreeOnClash_OnlyBankGroups()
    {
        Directory.CreateDirectory(Path.Combine(_show, "Wash"));
        Directory.CreateDirectory(Path.Combine(_show, "Wash."));
        Directory.CreateDirectory(Path.Combine(_show, "Spot", "Front "));
        File.WriteAllText(Path.Combine(_show, "Spot", "Front ", "bank.xml"), "<bank/>");
        Directory.CreateDirectory(Path.Combine(_show, "Spot", "Other "));

        var renamed = FolderNameRepair.GetRenamedFolders(_show);

        Assert.Equal(2, renamed.Count);
        Assert.Contains(new RenamedFolder("Wash.", "Wash(2)", null), renamed);
        Assert.Contains(new RenamedFolder("Front ", "Front", "Spot"), renamed);
        Assert.True(Directory.Exists(Path.Combine(_show, "Wash(2)")));
        Assert.True(Directory.Exists(Path.Combine(_show, "Spot", "Other ")));
    }
}

/*
 * Exercises the show storage layer against real files in a temporary folder created for each test
 * instance: a visualiser layout round trip through StorageService, guarded zip extraction, show
 * export to a chosen path, and FolderTransaction's rollback and interrupted-save recovery.
 * NewStorage builds a StorageService whose recycle-bin trash sits inside that folder and calls
 * Initialize before handing it out. Dispose releases the recycle-bin worker and then deletes the
 * folder. The export test is the exception: it writes under the shared shows path with a unique
 * name and removes that folder itself in a finally block.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.IO.Compression;
using System.Numerics;
using RALBENOR.Data;
using RALBENOR.Data.Models.State.Visualiser;
using RALBENOR.Data.Models.Store;
using RALBENOR.Utils;
using RALBENOR.Utils.RecycleBin;
using Xunit;

namespace RALBENOR.Tests.Utils;

/// <summary>The show storage's visualiser sidecar and its guarded zip extraction.</summary>
public sealed class StorageServiceTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ralbenor-storage").FullName;
    private readonly StaRecycleBinWorker worker = new();

    /// <summary>
    /// The worker is disposed first, then the temp folder is deleted recursively along with
    /// everything the test wrote into it.
    /// </summary>
    public void Dispose()
    {
        worker.Dispose();
        Directory.Delete(dir, true);
    }

    private StorageService NewStorage()
    {
        // The trash root is placed under the temp folder, so anything recycled during a test is
        // removed with it.
        var storage = new StorageService(new ShowStateSanitizer(), new FilesystemProvider(),
            DataFabric.Instance.GetSerilogLogger(), new RecycleBinQueue(new XdgTrash(Path.Combine(dir, "trash")), worker));
        storage.Initialize();
        return storage;
    }

    [Fact]
    public void Visualiser_layout_written_through_storage_reads_back_with_every_mount()
    {
        var truss = new TrussPiece(Guid.NewGuid(), new Vector3(0, 5, 0), new Vector3(4, 5, 0), "Box");
        var placements = ImmutableArray.Create(
            new FixturePlacement(Guid.NewGuid(), new Vector3(1, 5, 0), 90f, new FixtureMount.OnTruss(truss.Id, 1.5f, true)),
            new FixturePlacement(Guid.NewGuid(), new Vector3(2, 0, 1), 0f, FixtureMount.Floor, LengthMetres: 1.2f, Clamp: ClampTurn.Reversed),
            new FixturePlacement(Guid.NewGuid(), Vector3.Zero, 0f, FixtureMount.FreeStanding, BeamDegrees: 25f),
            new FixturePlacement(Guid.NewGuid(), Vector3.One, 0f, new FixtureMount.Other("Pole", "p1", "0.5")));
        // One truss and four placements, one for each kind of mount (on truss, floor,
        // free-standing, other), plus optional fields such as length, clamp and beam angle, so the
        // round trip covers every mount shape; RigTrussAt is set to 0 and checked after reading
        // back.
        var layout = (VisualiserLayout.Empty with { Placements = placements, Truss = ImmutableArray.Create(truss) }).WithRigTrussAt(0);
        var storage = NewStorage();
        var path = Path.Combine(dir, "visualiser.xml");

        storage.Serialize(VisualiserLayoutStore.FromState(layout), path);
        var back = VisualiserLayoutStore.Resolve(storage.Deserialize<VisualiserLayoutStore>(path));

        // ImmutableArray equality compares the underlying array reference, so both sides are
        // copied to arrays to compare them element by element.
        Assert.Equal(layout.Placements.ToArray(), back.Placements.ToArray());
        Assert.Equal(layout.Truss.ToArray(), back.Truss.ToArray());
        Assert.Equal(0, back.RigTrussAt);
    }

    [Fact]
    public void Zip_extraction_counts_files_and_refuses_an_entry_outside_the_folder()
    {
        var good = Path.Combine(dir, "good.zip");
        using (var zip = ZipFile.Open(good, ZipArchiveMode.Create))
        {
            // A directory entry with no content: the archive holds three entries, and the expected
            // count of 2 shows that only file entries are counted.
            zip.CreateEntry("Show/");
            using (var w = new StreamWriter(zip.CreateEntry("Show/banks/a.xml").Open())) w.Write("<a/>");
            using (var w = new StreamWriter(zip.CreateEntry("Show/b.xml").Open())) w.Write("<b/>");
        }
        var bad = Path.Combine(dir, "bad.zip");
        using (var zip = ZipFile.Open(bad, ZipArchiveMode.Create))
        {
            // This entry name resolves to the parent of the extraction folder; the last assert
            // checks that nothing was written there.
            using var w = new StreamWriter(zip.CreateEntry("../escaped.xml").Open());
            w.Write("<x/>");
        }

        Assert.Equal(2, ZipSafe.ExtractToDirectory(good, Path.Combine(dir, "out")));
        Assert.True(File.Exists(Path.Combine(dir, "out", "Show", "banks", "a.xml")));
        Assert.Throws<IOException>(() => ZipSafe.ExtractToDirectory(bad, Path.Combine(dir, "out2")));
        Assert.False(File.Exists(Path.Combine(dir, "escaped.xml")));
    }

    [Fact]
    public void Export_to_the_same_name_again_replaces_the_earlier_archive()
    {
        var show = "Export " + Guid.NewGuid().ToString("N");
        var showPath = Path.Combine(AppConstraints.ShowsPath, show);
        Directory.CreateDirectory(showPath);
        File.WriteAllText(Path.Combine(showPath, "fixtures.xml"), "<Fixtures/>");
        try
        {
            var storage = NewStorage();
            var picked = Path.Combine(dir, "backup");

            // The returned path is the picked path with ".ralbenor" appended; the second export to
            // the same name must also succeed and leave an archive whose entries sit under the
            // show's name.
            Assert.Equal(picked + ".ralbenor", storage.ExportShow(show, picked));
            Assert.Equal(picked + ".ralbenor", storage.ExportShow(show, picked));
            using var zip = ZipFile.OpenRead(picked + ".ralbenor");
            Assert.NotNull(zip.GetEntry(show + "/fixtures.xml"));
        }
        finally
        {
            Directory.Delete(showPath, true);
        }
    }

    [Fact]
    public void A_save_step_that_fails_puts_the_files_already_moved_back_where_they_were()
    {
        var show = Directory.CreateDirectory(Path.Combine(dir, "Show")).FullName;
        var staged = Path.Combine(dir, "staged.xml");
        File.WriteAllText(staged, "<new/>");
        var transaction = new FolderTransaction(show, Path.Combine(dir, "Trash"));
        transaction.QueueFileMove(staged, Path.Combine(show, "fixtures.xml"));
        // The source of the second move does not exist, so Commit fails after the first move has
        // already happened; the asserts check that the staged file is back and fixtures.xml is
        // absent.
        transaction.QueueFileMove(Path.Combine(dir, "missing.xml"), Path.Combine(show, "groups.xml"));

        Assert.ThrowsAny<IOException>(() => transaction.Commit());
        Assert.Equal("<new/>", File.ReadAllText(staged));
        Assert.False(File.Exists(Path.Combine(show, "fixtures.xml")));
    }

    [Fact]
    public void Recovery_keeps_the_backup_root_when_a_backed_up_folder_cannot_be_moved_back()
    {
        var shows = Path.Combine(dir, "Shows");
        var show = Directory.CreateDirectory(Path.Combine(shows, "Show")).FullName;
        var trash = Path.Combine(dir, "Trash");
        var saved = Directory.CreateDirectory(Path.Combine(trash, "Show 1", "Bank A")).FullName;
        File.WriteAllText(Path.Combine(saved, "bank.xml"), "<bank/>");
        Directory.CreateDirectory(Path.Combine(trash, "Show 1", "Bank B"));
        // A marker file named by SavingSuffix, holding the backup folder's name, flags the show as
        // interrupted mid-save, with its backup under Trash/Show 1.
        File.WriteAllText(Path.Combine(show, FolderTransaction.SavingSuffix), "Show 1");
        // A file where the bank folder goes back makes the move fail.
        File.WriteAllText(Path.Combine(show, "Bank A"), "");

        FolderTransaction.RecoverInterrupted(shows, trash);

        // Bank A cannot be moved back, so its backup must stay in place; Bank B is still restored.
        Assert.Equal("<bank/>", File.ReadAllText(Path.Combine(saved, "bank.xml")));
        Assert.True(Directory.Exists(Path.Combine(show, "Bank B")));
    }
}

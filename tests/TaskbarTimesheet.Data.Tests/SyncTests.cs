/*
 * Tests ShareFolder, which carries one database's changes to another through a shared directory.
 * Each copy writes into a subfolder named by its id. Export writes pending changes and returns how
 * many, and Import applies other copies' files and returns how many. Each ShareFolder takes a
 * clock delegate, so tests control every timestamp it uses. Settings files, sign-of-life files and
 * tidying of old exports use the same subfolders.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using TaskbarTimesheet.Data.Sync;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

public sealed class SyncTests
{
    [Fact]
    public void SecondCopyMatchesTheFirstAfterExportAndImport()
    {
        using var temp = new Temp();
        var share = Path.Combine(temp.Folder, "share");
        var (a, b) = (temp.Database("a.db"), temp.Database("b.db"));
        // The two copies share one directory under ids A and B, with B's clock a minute ahead.
        // Join is called on both before any data is written.
        var (folderA, folderB) = (new ShareFolder(a, share, "A", () => At(9)), new ShareFolder(b, share, "B", () => At(9).AddMinutes(1)));
        folderA.Join();
        folderB.Join();

        var project = new Project(Guid.NewGuid(), "Client work", "#336699", false, false, true, [new ProjectField("Code", "42")]);
        new ProjectRepository(a).Save(project);
        new ProjectTagRepository(a).Set([project.Id], "Client", "Acme");
        var span = new SegmentRepository(a).Switch(new TagRef("Client", "Acme").ChoiceId, At(9), SegmentSource.Timer);
        new BreakRepository(a).Start(At(9).AddHours(1));
        // Both counts are positive once the project, tag, span and break have been written to a.
        Assert.True(folderA.Export() > 0);
        Assert.True(folderB.Import() > 0);

        Assert.Equal(project.Fields, Assert.Single(new ProjectRepository(b).All()).Fields);
        Assert.Equal(new ProjectTag(project.Id, "Client", "Acme"), Assert.Single(new ProjectTagRepository(b).All()));
        var copied = Assert.Single(new SegmentRepository(b).Between(At(9), At(9).AddDays(1)));
        // The copied span keeps its id, its resolved project and the Client key it was picked
        // from.
        Assert.Equal((span.Id, project.Id, "Client"), (copied.Id, copied.ProjectId, copied.PickedFrom!.Tags[0].Key));
        Assert.Equal(At(9).AddHours(1), new BreakRepository(b).Open()!.Start);

        new ProjectTagRepository(a).Rename(new TagRef("Client", "Acme"), new TagRef("Customer", "Acme"));
        new BreakRepository(a).EndOpen(At(9).AddHours(2));
        // The break runs 10:00–11:00 and this takes out that whole hour. After the import B has no
        // break left.
        new BreakRepository(a).TakeOut(At(9).AddHours(1), At(9).AddHours(2));
        folderA.Export();
        folderB.Import();

        Assert.Equal("Customer", Assert.Single(new ProjectTagRepository(b).All()).Key);
        Assert.Empty(new BreakRepository(b).Between(At(9), At(9).AddDays(1)));
        // B has applied A's changes but made none of its own, so the imported changes give it
        // nothing to export.
        Assert.Equal(0, folderB.Export());

        folderA.ExportSettings(new TrackingSettings { InvoicePrefix = "INV", ShareFolder = share });
        // A's prefix arrives but its ShareFolder value does not, so B's settings carry no share
        // path from A.
        Assert.Equal(new TrackingSettings { InvoicePrefix = "INV" }, folderB.ImportSettings(new TrackingSettings()));
    }

    [Fact]
    public void ForgottenNotesAreNotExportedUntilEverythingIsNotedAgain()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var folder = new ShareFolder(database, Path.Combine(temp.Folder, "share"), "A", () => At(9));
        // Marking one day remote is the only change in this database.
        new DayRemoteRepository(database).Set(Day, true);

        // After ForgetNotes, Export finds nothing to write.
        ShareFolder.ForgetNotes(database);
        Assert.Equal(0, folder.Export());

        folder.NoteEverything();
        // After NoteEverything the same single change is exported again.
        Assert.Equal(1, folder.Export());
    }

    [Fact]
    public void TidyKeepsTheFilesAnotherCopyHasNotApplied()
    {
        using var temp = new Temp();
        var share = Path.Combine(temp.Folder, "share");
        var (a, b) = (temp.Database("a.db"), temp.Database("b.db"));
        var clock = At(9);
        // A's clock moves one second on each call, so each export is stamped later than the one
        // before. B's clock stays still.
        var folderA = new ShareFolder(a, share, "A", () => clock = clock.AddSeconds(1));
        var folderB = new ShareFolder(b, share, "B", () => clock);
        for (var day = 0; day < 11; day++)
        {
            new DayRemoteRepository(a).Set(Day.AddDays(day), true);
            folderA.Export();
            if (day == 4)
            {
                // B imports once, after the fifth of A's eleven exports.
                folderB.Import();
            }
        }

        // Tidy removes 5 files and leaves 7 json files in A's folder. B's later import still
        // brings in all 11 days, so the files B had not applied were kept.
        Assert.Equal(5, folderA.Tidy());
        Assert.Equal(7, Directory.GetFiles(Path.Combine(share, "A"), "*.json").Length);
        folderB.Import();
        Assert.Equal(11, new DayRemoteRepository(b).ForDates(Day, Day.AddDays(10)).Count);
    }

    [Fact]
    public void EndOlderRunningLinesEndsAllButTheLatestRunningSpan()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var spans = new SegmentRepository(database);
        var project = Guid.NewGuid();
        foreach (var start in new[] { At(9), At(9, 30), At(8) })
        {
            // Three open spans are restored out of order, starting 9:00, 9:30 and 8:00.
            spans.Restore(new Segment(Guid.NewGuid(), start, null, project, SegmentSource.Timer));
        }

        Assert.Equal(2, new ShareFolder(database, temp.Folder, "A", () => At(9)).EndOlderRunningLines());
        // The 8:00 and 9:00 spans end at 9:30, the start of the latest, which stays open.
        Assert.Equal([At(9, 30), At(9, 30), null], spans.Between(At(0), At(23)).Select(s => s.End));
    }

    [Fact]
    public void ImportSettingsTakesOnlySettingsNewerThanItsOwn()
    {
        using var temp = new Temp();
        var share = Path.Combine(temp.Folder, "share");
        var folderA = new ShareFolder(temp.Database("a.db"), share, "A", () => At(9));
        var folderB = new ShareFolder(temp.Database("b.db"), share, "B", () => At(9).AddHours(1));
        folderA.ExportSettings(new TrackingSettings { InvoicePrefix = "A" });

        // B's clock is an hour ahead of A's. B takes A's settings once, and the second call finds
        // nothing newer and returns null.
        Assert.Equal("A", folderB.ImportSettings(new TrackingSettings())!.InvoicePrefix);
        Assert.Null(folderB.ImportSettings(new TrackingSettings()));
        folderB.ExportSettings(new TrackingSettings { InvoicePrefix = "B" });
        // Once B has exported its own settings, stamped later than A's, there is nothing newer to
        // take.
        Assert.Null(folderB.ImportSettings(new TrackingSettings { InvoicePrefix = "B" }));
    }

    [Fact]
    public void CatchUpSettingsFillsOnlyTheKeysItsOwnFileLacks()
    {
        using var temp = new Temp();
        var share = Path.Combine(temp.Folder, "share");
        new ShareFolder(temp.Database("a.db"), share, "A", () => At(9))
            .ExportSettings(new TrackingSettings { InvoicePrefix = "A", InvoiceStart = 5 });
        Directory.CreateDirectory(Path.Combine(share, "B"));
        // B's own file holds only InvoicePrefix. CatchUpSettings fills InvoiceStart from A's file
        // and keeps B's prefix.
        File.WriteAllText(Path.Combine(share, "B", "settings.state"),
            """{"changedAt":"2026-12-07T10:00:00+00:00","settings":{"InvoicePrefix":"B"}}""");

        var merged = new ShareFolder(temp.Database("b.db"), share, "B", () => At(9))
            .CatchUpSettings(new TrackingSettings { InvoicePrefix = "B" });

        Assert.Equal(new TrackingSettings { InvoicePrefix = "B", InvoiceStart = 5 }, merged);
    }

    [Fact]
    public void SignsOfLifeNameTheOtherCopiesAndSkipAnUnreadableOne()
    {
        using var temp = new Temp();
        var database = temp.Database();
        // A's sign of life is written with 8:55 as an input time, while B's is written without
        // one.
        new ShareFolder(database, temp.Folder, "A", () => At(9)).WriteAlive("PC-A", At(8, 55));
        new ShareFolder(database, temp.Folder, "B", () => At(9).AddMinutes(1)).WriteAlive("PC-B");
        new ShareFolder(database, temp.Folder, "C", () => At(9)).ExportSettings(new TrackingSettings());
        // C's folder exists but its alive file cannot be parsed, so C is skipped when reading.
        File.WriteAllText(Path.Combine(temp.Folder, "C", "alive.state"), "{not json");
        var own = new ShareFolder(database, temp.Folder, "B", () => At(9));

        // Reading as B leaves out B's own entry. A's entry carries 9:00 from A's clock and the
        // 8:55 input, and ReadAlive gives the same without the input.
        Assert.Equal([("PC-A", At(9), (DateTimeOffset?)At(8, 55))], own.ReadAliveWithInput());
        Assert.Equal([("PC-A", At(9))], own.ReadAlive());
        // Of the three folders, PcsIn lists only C here.
        Assert.Equal(["C"], ShareFolder.PcsIn(temp.Folder));
    }
}

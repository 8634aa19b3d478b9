using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using TaskbarTimesheet.Data.Sync;

namespace TaskbarTimesheet.Data.Tests;

public sealed class SyncTests
{
    private static readonly DateTimeOffset Nine = new(2026, 12, 7, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SecondCopyMatchesTheFirstAfterExportAndImport()
    {
        using var temp = new Temp();
        var share = Path.Combine(temp.Folder, "share");
        var (a, b) = (temp.Database("a.db"), temp.Database("b.db"));
        var (folderA, folderB) = (new ShareFolder(a, share, "A", () => Nine), new ShareFolder(b, share, "B", () => Nine.AddMinutes(1)));
        folderA.Join();
        folderB.Join();

        var project = new Project(Guid.NewGuid(), "Client work", "#336699", false, false, true, [new ProjectField("Code", "42")]);
        new ProjectRepository(a).Save(project);
        new ProjectTagRepository(a).Set([project.Id], "Client", "Acme");
        var span = new SegmentRepository(a).Switch(new TagRef("Client", "Acme").ChoiceId, Nine, SegmentSource.Timer);
        new BreakRepository(a).Start(Nine.AddHours(1));
        Assert.True(folderA.Export() > 0);
        Assert.True(folderB.Import() > 0);

        Assert.Equal(project.Fields, Assert.Single(new ProjectRepository(b).All()).Fields);
        Assert.Equal(new ProjectTag(project.Id, "Client", "Acme"), Assert.Single(new ProjectTagRepository(b).All()));
        var copied = Assert.Single(new SegmentRepository(b).Between(Nine, Nine.AddDays(1)));
        Assert.Equal((span.Id, project.Id, "Client"), (copied.Id, copied.ProjectId, copied.PickedFrom!.Tags[0].Key));
        Assert.Equal(Nine.AddHours(1), new BreakRepository(b).Open()!.Start);

        new ProjectTagRepository(a).Rename(new TagRef("Client", "Acme"), new TagRef("Customer", "Acme"));
        new BreakRepository(a).EndOpen(Nine.AddHours(2));
        new BreakRepository(a).TakeOut(Nine.AddHours(1), Nine.AddHours(2));
        folderA.Export();
        folderB.Import();

        Assert.Equal("Customer", Assert.Single(new ProjectTagRepository(b).All()).Key);
        Assert.Empty(new BreakRepository(b).Between(Nine, Nine.AddDays(1)));
        Assert.Equal(0, folderB.Export());

        folderA.ExportSettings(new TrackingSettings { InvoicePrefix = "INV", ShareFolder = share });
        Assert.Equal("INV", folderB.ImportSettings(new TrackingSettings())!.InvoicePrefix);
    }
}

/*
 * Checks that destinations keep their saved order through update, delete and reorder, and that
 * copy snapshots add rows per destination and date unless a week is replaced.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Core.Rules;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

public sealed class DestinationTests
{
    [Fact]
    public void DestinationsComeInTheirOrder()
    {
        using var temp = new Temp();
        var destinations = new DestinationRepository(temp.Database());
        var (a, b, c) = (new Destination(Guid.NewGuid(), "A"), new Destination(Guid.NewGuid(), "B"), new Destination(Guid.NewGuid(), "C"));

        destinations.Save(a);
        destinations.Save(b);
        destinations.Save(c);
        // Saving an existing id updates its name in place rather than adding a fourth destination.
        destinations.Save(a with { Name = "A2" });
        destinations.Delete(b.Id);
        // Reorder sets the order to c then a; the deleted b is not listed.
        destinations.Reorder([c.Id, a.Id]);

        Assert.Equal([c, a with { Name = "A2" }], destinations.All());
    }

    [Fact]
    public void CopySnapshotsAreKeptPerDestinationAndPeriod()
    {
        using var temp = new Temp();
        var snapshots = new CopySnapshotRepository(temp.Database());
        var destination = Guid.NewGuid();
        var row = new CopiedRow("a", ["1", "2"], true);

        // Without replaceWeek, each Record adds its rows beside the earlier ones, so the next
        // call's c joins a and b. Another destination's rows stay apart.
        snapshots.Record(destination, Day, [row, new CopiedRow("b", [], false)], At(9), replaceWeek: false);
        snapshots.Record(destination, Day, [row with { Key = "c" }], At(10), replaceWeek: false);
        snapshots.Record(Guid.NewGuid(), Day, [row], At(10), replaceWeek: false);

        Assert.Equal(["a", "b", "c"], snapshots.For(destination, Day).Select(r => r.Key));
        // Cells come back as the same list in the same order.
        Assert.Equal(["1", "2"], snapshots.For(destination, Day)[0].Cells);

        // With replaceWeek, the earlier a, b and c rows are dropped, leaving just the new row with
        // its Filled set to false.
        snapshots.Record(destination, Day, [row with { Filled = false }], At(11), replaceWeek: true);
        var only = Assert.Single(snapshots.For(destination, Day));
        Assert.Equal(("a", false), (only.Key, only.Filled));
    }
}

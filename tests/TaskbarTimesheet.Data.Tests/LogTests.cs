/*
 * Covers the logs kept per run and per PC. Heartbeats keep only the last beat. Presence events are
 * read across PCs but Latest looks at one PC. Per-PC activity never moves back. A new timer run
 * closes the open one.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

/// <summary>Liveness, presence, other PCs and timer runs.</summary>
public sealed class LogTests
{
    [Fact]
    public void HeartbeatKeepsTheLastBeat()
    {
        using var temp = new Temp();
        var heartbeat = new HeartbeatStore(temp.Database());
        // A fresh database has no beat, so Last is null.
        Assert.Null(heartbeat.Last());
        var run = Guid.NewGuid();

        heartbeat.Beat(Guid.NewGuid(), At(9));
        heartbeat.Beat(run, At(10));

        // The second beat replaces the first, including its run id.
        Assert.Equal(new Heartbeat(run, At(10)), heartbeat.Last());
    }

    [Fact]
    public void PresenceEventsComeInTimeOrderAndLatestIsThisPcs()
    {
        using var temp = new Temp();
        var database = temp.Database();
        // Two logs over one database with different PC names; each event is stored with its log's
        // Pc.
        var here = new PresenceLog(database, "HERE");
        new PresenceLog(database, "THERE").Append(new PresenceEvent(At(10), PresenceKind.Boot, false));
        here.Append(new PresenceEvent(At(9), PresenceKind.Logout, true));

        Assert.Equal(
            [new PresenceEvent(At(9), PresenceKind.Logout, true) { Pc = "HERE" }, new PresenceEvent(At(10), PresenceKind.Boot, false) { Pc = "THERE" }],
            here.Between(At(0), At(23)));
        // Latest looks only at this PC's events: HERE's 9:00 event is returned although THERE
        // logged one at 10:00.
        Assert.Equal(At(9), here.Latest()!.At);
    }

    [Fact]
    public void PcSeenKeepsTheLatestActivityAndNeverRollsBack()
    {
        using var temp = new Temp();
        var seen = new PcSeenRepository(temp.Database());

        seen.Note("A", At(10), At(9, 50));
        // Earlier times than those stored are ignored, so A stays at 10:00 with input at 9:50.
        seen.Note("A", At(8), At(7));
        // A note without an input time advances A to 11:00 but leaves its last input at 9:50.
        seen.Note("A", At(11));
        seen.Note("B", At(9));

        Assert.Equal(new Dictionary<string, DateTimeOffset> { ["A"] = At(11), ["B"] = At(9) }, seen.All());
        // B was never noted with an input time, so it is absent from Inputs.
        Assert.Equal(new Dictionary<string, DateTimeOffset> { ["A"] = At(9, 50) }, seen.Inputs());
    }

    [Fact]
    public void TimerRunsKeepOneOpenAtMost()
    {
        using var temp = new Temp();
        var runs = new TimerRunRepository(temp.Database());

        var first = runs.Start(At(9));
        // Starting a run while one is open closes the open one at the new start, so the first run
        // ends at 10:00.
        var second = runs.Start(At(10));
        Assert.Equal(second, runs.Open());
        runs.StopOpen(At(11));

        Assert.Null(runs.Open());
        // Both runs come back closed and in start order.
        Assert.Equal([first with { End = At(10) }, second with { End = At(11) }], runs.Between(At(0), At(23)));
    }
}

/*
 * Stores meetings for a time window, attaches replies and planned projects by meeting id, and
 * reads them back with Between. Also saves, replaces and deletes meeting rules. Each test builds
 * its own Temp database, so no state is shared. The assertions compare whole records, so stored
 * meetings and rules must round-trip with value equality.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

public sealed class MeetingTests
{
    [Fact]
    public void MeetingsOfAWindowComeWithReplyAndPlan()
    {
        using var temp = new Temp();
        var meetings = new MeetingRepository(temp.Database());
        var project = Guid.NewGuid();
        var standup = new Meeting("m1", At(9), At(9, 15), "Standup", "daily");
        var review = new Meeting("m2", At(14), At(15), "Review", null);

        // Store gets the window 0:00–23:00 along with the meetings. Answer and Plan then reach the
        // meetings only through the ids "m1" and "m2" given here.
        meetings.Store(At(0), At(23), [standup, review]);
        meetings.Answer("m1", MeetingAnswer.Declined);
        meetings.Plan("m2", project);

        // Standup at 9:00–9:15 and review at 14:00–15:00 both lie inside 9:00–15:00. Each comes
        // back with its reply or plan merged into the record.
        Assert.Equal([standup with { Answer = MeetingAnswer.Declined }, review with { Planned = project }], meetings.Between(At(9), At(15)));
    }

    [Fact]
    public void StoreDeletesOnlyInsideItsWindowAndRepliesSurviveARefresh()
    {
        using var temp = new Temp();
        var meetings = new MeetingRepository(temp.Database());
        var standup = new Meeting("m1", At(9), At(9, 15), "Standup", null);
        var early = new Meeting("m0", At(7), At(8), "Early", null);
        meetings.Store(At(0), At(23), [early, standup, new Meeting("m2", At(10), At(11), "Cancelled", null)]);
        meetings.Answer("m1", MeetingAnswer.Accepted);

        // This Store covers only 8:00–12:00. Early ends at 8:00 and survives. Cancelled at 10:00
        // lies inside and is missing from the new list, so it is removed. Standup is replaced with
        // its new subject and keeps the Accepted reply.
        meetings.Store(At(8), At(12), [standup with { Subject = "Daily" }]);

        Assert.Equal([early, standup with { Subject = "Daily", Answer = MeetingAnswer.Accepted }], meetings.Between(At(0), At(23)));
    }

    [Fact]
    public void OneRuleIsKeptPerKindAndValueIgnoringCase()
    {
        using var temp = new Temp();
        var rules = new MeetingRuleRepository(temp.Database());
        // Replaced and kept differ only in the case of their value. Series shares the value but
        // has another kind.
        var replaced = new MeetingRule(Guid.NewGuid(), MeetingRuleKind.Subject, "Standup", "Standups", MeetingAction.Ignore, null);
        var kept = new MeetingRule(Guid.NewGuid(), MeetingRuleKind.Subject, "STANDUP", "Standups", MeetingAction.Plan, Guid.NewGuid());
        var series = replaced with { Id = Guid.NewGuid(), Kind = MeetingRuleKind.Series };
        var deleted = new MeetingRule(Guid.NewGuid(), MeetingRuleKind.Series, "x", "X", MeetingAction.Ignore, null);

        foreach (var rule in new[] { replaced, kept, series, deleted })
        {
            rules.Save(rule);
        }

        rules.Delete(deleted.Id);

        // Kept, saved after replaced, is what remains for that kind and value, with its own id and
        // spelling. Series stays alongside it.
        Assert.Equal([kept, series], rules.All());
    }
}

/*
 * Each test writes through one repository on a fresh temp database, including overwrites, deletes
 * and clears, then reads a range back and compares the whole result. Any extra, missing or
 * reordered entry therefore fails the test.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

/// <summary>What is kept per day: markers, remote flags, values, destinations' changes and done dates, time off.</summary>
public sealed class DayTests
{
    /// <summary>
    /// One random id shared by the tests here; each test still has its own database.
    /// </summary>
    private static readonly Guid Destination = Guid.NewGuid();

    [Fact]
    public void DayChangesKeepTheirTextAndNullTextClears()
    {
        using var temp = new Temp();
        var changes = new DayChangeRepository(temp.Database());

        changes.Set(Destination, Day, "sent", "first");
        changes.Set(Destination, Day, "sent", "again");
        // Empty text is kept as a value and read back as "", unlike null.
        changes.Set(Destination, Day, "late", "");
        changes.Set(Destination, Day.AddDays(1), "sent", "x");
        // Null text removes the next day's entry, so that date does not appear at all.
        changes.Set(Destination, Day.AddDays(1), "sent", null);

        Assert.Equal(new Dictionary<(DateOnly, string), string> { [(Day, "sent")] = "again", [(Day, "late")] = "" },
            changes.ForDates(Destination, Day, Day.AddDays(1)));
    }

    [Fact]
    public void DayMarksComeInTimeOrder()
    {
        using var temp = new Temp();
        var marks = new DayMarkRepository(temp.Database());

        var late = marks.Add(Day, At(17), DayMarkKind.Sick);
        // This mark is deleted and later restored with its time moved to 12:00.
        var deleted = marks.Add(Day, At(8), DayMarkKind.Vacation);
        marks.Add(Day.AddDays(1), At(9).AddDays(1), DayMarkKind.Holiday);
        marks.Add(Day.AddDays(1), At(10).AddDays(1), DayMarkKind.Holiday);
        marks.Delete(deleted.Id);
        // Remove by date and kind is expected to drop both holiday marks of that date.
        marks.Remove(Day.AddDays(1), DayMarkKind.Holiday);
        marks.Restore(deleted with { At = At(12) });

        // The restored mark at 12:00 comes before the 17:00 mark, although it was written later:
        // order follows At.
        Assert.Equal([deleted with { At = At(12) }, late], marks.ForDates(Day, Day.AddDays(1)));
    }

    [Fact]
    public void RemoteFlagsAreSetAndCleared()
    {
        using var temp = new Temp();
        var remote = new DayRemoteRepository(temp.Database());

        remote.Set(Day, true);
        // A false flag is stored and read back as false, unlike a cleared date, which is absent
        // from the result.
        remote.Set(Day.AddDays(1), false);
        remote.Set(Day.AddDays(2), true);
        remote.Clear(Day.AddDays(2));

        Assert.Equal(new Dictionary<DateOnly, bool> { [Day] = true, [Day.AddDays(1)] = false }, remote.ForDates(Day, Day.AddDays(2)));
    }

    [Fact]
    public void DayValuesAreKeptPerDateAndIdAndNullClears()
    {
        using var temp = new Temp();
        var values = new DayValueRepository(temp.Database());
        var (hours, place) = (Guid.NewGuid(), Guid.NewGuid());

        values.Set(Day, hours, "7");
        values.Set(Day, hours, "8");
        values.Set(Day, place, "office");
        // Null removes the place value, leaving only the last hours value for the day.
        values.Set(Day, place, null);

        Assert.Equal(new Dictionary<(DateOnly, Guid), string> { [(Day, hours)] = "8" }, values.ForDates(Day, Day));
    }

    [Fact]
    public void DoneDatesAreMarkedAndCleared()
    {
        using var temp = new Temp();
        var done = new DestinationDoneRepository(temp.Database());

        done.Mark(Destination, Day, At(9));
        done.Mark(Destination, Day.AddDays(1), At(9));
        // A mark for another destination must not appear in this destination's dates.
        done.Mark(Guid.NewGuid(), Day.AddDays(2), At(9));
        done.Clear(Destination, Day.AddDays(1));

        Assert.Equal([Day], done.ForDates(Destination, Day, Day.AddDays(2)));
    }

    [Fact]
    public void TimeOffOverlappingTheRangeIsFound()
    {
        using var temp = new Temp();
        var timeOff = new TimeOffRepository(temp.Database());

        var vacation = timeOff.Add(At(12), At(18), DayMarkKind.Vacation);
        timeOff.Add(At(6), At(9), DayMarkKind.Sick);
        timeOff.Remove(timeOff.Add(At(10), At(11), DayMarkKind.Holiday).Id);

        // Vacation 12–18 overlaps 9–13. Sick 6–9 only touches the start at 9 and is expected not
        // to count, and the removed holiday is gone.
        Assert.Equal([vacation], timeOff.Between(At(9), At(13)));
    }
}

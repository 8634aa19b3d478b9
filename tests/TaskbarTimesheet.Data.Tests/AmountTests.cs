/*
 * Checks AmountRepository on a temp database by driving it through replacement, tag resolution,
 * delete, update and restore, then comparing the two days' entries whole.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

public sealed class AmountTests
{
    [Fact]
    public void AmountsAreBookedPerDateAndATagResolvesToItsProject()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var project = ProjectTests.Project("Acme work");
        new ProjectRepository(database).Save(project);
        new ProjectTagRepository(database).Set([project.Id], "Client", "Acme");
        var amounts = new AmountRepository(database);

        amounts.SetHours(Day, null, TimeSpan.FromHours(3));
        // A second SetHours for the same date and no project replaces the first entry rather than
        // adding one beside it.
        amounts.SetHours(Day, null, TimeSpan.FromHours(2), "replaced");
        // The entry is added under the tag's ChoiceId, and the test expects it stored with the id
        // of the project carrying Client=Acme.
        var tagged = amounts.Add(Day, new TagRef("Client", "Acme").ChoiceId, TimeSpan.FromHours(1), "call", At(9), At(10));
        var deleted = amounts.Add(Day.AddDays(1), null, TimeSpan.FromHours(1), null);
        amounts.Delete(deleted.Id);
        // Updating to no project and a placement from 8:00 to 8:30 is expected to set the amount
        // to 30 minutes, derived from the placement.
        amounts.Update(tagged.Id, null, At(8), At(8, 30));
        amounts.Restore(deleted);

        Assert.Equal(project.Id, tagged.ProjectId);
        var entries = amounts.ForDates(Day, Day.AddDays(1));
        Assert.Equal((TimeSpan.FromHours(2), "replaced"), (entries[0].Amount, entries[0].Note));
        // Expected order is the replaced hours entry, then the updated tagged entry on the same
        // day, then the restored entry from the next day, keeping its original id.
        Assert.Equal([tagged with { ProjectId = null, Amount = TimeSpan.FromMinutes(30), Start = At(8), End = At(8, 30) }, deleted], entries.Skip(1));
    }
}

/*
 * Checks the project and project-tag repositories. Projects keep their fields in order and a
 * single default. Deleting a project moves its spans to another project and unlinks its amounts.
 * Tags are set, removed, ordered, renamed and grouped into saved sets. SpanTests imports the
 * Project helper statically.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

public sealed class ProjectTests
{
    /// <summary>
    /// Gives a fresh id, a fixed colour and no fields, with the third boolean always true. Callers
    /// vary only the name and the default and archived flags.
    /// </summary>
    internal static Project Project(string name, bool isDefault = false, bool archived = false)
        => new(Guid.NewGuid(), name, "#808080", isDefault, archived, true, []);

    [Fact]
    public void ProjectsComeBackWithOrderedFieldsAndOneDefault()
    {
        using var temp = new Temp();
        var projects = new ProjectRepository(temp.Database());
        var first = Project("First", isDefault: true) with { Fields = [new ProjectField("z", "1"), new ProjectField("a", "2")] };
        // Both projects are saved as default. The IsDefault check below shows only the one saved
        // last keeps it.
        var second = Project("Second", isDefault: true);

        projects.Save(first);
        projects.Save(second);

        var all = projects.All();
        Assert.Equal([first.Id, second.Id], all.Select(p => p.Id));
        // Fields come back z before a, in the order given, not sorted by name.
        Assert.Equal(first.Fields, all[0].Fields);
        Assert.Equal([false, true], all.Select(p => p.IsDefault));
    }

    [Fact]
    public void DeleteMovesSpansToTheOtherProjectAndClearsAmounts()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var projects = new ProjectRepository(database);
        var (gone, kept) = (Project("Gone"), Project("Kept"));
        projects.Save(gone);
        projects.Save(kept);
        // One span and one hour of amount on Day are booked to the project about to be deleted.
        var span = new SegmentRepository(database).Add(gone.Id, At(9), At(10));
        new AmountRepository(database).SetHours(Day, gone.Id, TimeSpan.FromHours(1));

        // The first id is removed and the second receives its spans.
        projects.Delete(gone.Id, kept.Id);

        Assert.Equal([kept.Id], projects.All().Select(p => p.Id));
        Assert.Equal(kept.Id, Assert.Single(new SegmentRepository(database).Between(At(0), At(23))).ProjectId);
        // The amount row survives but with no project, rather than moving to Kept.
        Assert.Null(Assert.Single(new AmountRepository(database).ForDates(Day, Day)).ProjectId);
    }

    [Fact]
    public void TagsOrdersAndSetsAreKept()
    {
        using var temp = new Temp();
        var tags = new ProjectTagRepository(temp.Database());
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        var acme = new TagRef("Client", "Acme");

        // Key and value are padded with spaces, while the expected tags carry none. Client goes on
        // both projects, Kind only on a.
        tags.Set([a, b], " Client ", " Acme ");
        tags.Set([a], "Kind", "Dev");
        // After this b has no tags, so All lists only a's two tags.
        tags.Remove([b], "Client");
        tags.SetOrder(acme, TagOrder.Random);
        // The Random order set on Client/Acme follows the rename to Customer/Acme, as Orders
        // shows.
        tags.Rename(acme, new TagRef("Customer", "Acme"));
        var set = TagSet.Of([new TagRef("Kind", "Dev"), new TagRef("Customer", "Acme")]);
        tags.SaveSet(set);
        // This second set is built from the Client/Acme ref that was renamed away. Sets still
        // holds only the first set.
        tags.SaveSet(TagSet.Of([acme]));

        Assert.Equal([new ProjectTag(a, "Customer", "Acme"), new ProjectTag(a, "Kind", "Dev")], tags.All());
        Assert.Equal([(new TagRef("Customer", "Acme"), TagOrder.Random)], tags.Orders());
        Assert.Equal(set.ChoiceId, Assert.Single(tags.Sets()).ChoiceId);
    }
}

/*
 * Drives the segment, break and resolution repositories, each test on a fresh database. Tag, at
 * the end, saves projects tagged Client with a given value. The tag tests show how Switch turns a
 * tag or saved-set choice id into a live project. It prefers the one picked most recently under it
 * and otherwise uses the default project, recording the choice in PickedFrom. Breaks and away
 * resolutions are checked through start, end, split and removal by reading everything back with
 * Between.
 */
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;
using static TaskbarTimesheet.Data.Tests.ProjectTests;
using static TaskbarTimesheet.Data.Tests.Temp;

namespace TaskbarTimesheet.Data.Tests;

/// <summary>Recorded spans, the timer, breaks and away resolutions.</summary>
public sealed class SpanTests
{
    [Fact]
    public void SpansAreRecordedEditedAndDeleted()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var (work, other) = (Project("Work"), Project("Other"));
        new ProjectRepository(database).Save(work);
        new ProjectRepository(database).Save(other);
        var spans = new SegmentRepository(database);

        // The note goes in with surrounding spaces, and the expected record has it trimmed to
        // "planning".
        var manual = spans.Add(work.Id, At(7), At(8), "  planning ");
        // Switch with a project id starts an open span at 9:00, which Open returns until EndOpen
        // closes it.
        var running = spans.Switch(work.Id, At(9), SegmentSource.Timer);
        Assert.Equal(running, spans.Open());
        spans.EndOpen(At(10));
        // Update moves the manual span to Other at 7:30–8:30. Delete and Restore then put back the
        // record Add returned, so the update does not show in the result.
        spans.Update(manual.Id, other.Id, At(7, 30), At(8, 30));
        spans.SetNote(running.Id, "coding");
        spans.Delete(manual.Id);
        spans.Restore(manual);

        Assert.Null(spans.Open());
        Assert.Equal(
            [manual with { Note = "planning" }, running with { End = At(10), Note = "coding" }],
            spans.Between(At(7), At(11)));
    }

    [Fact]
    public void SwitchEndsTheOpenSpanWhereTheNextStartsAndEndOpenNeverEndsBeforeTheStart()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var work = Project("Work");
        new ProjectRepository(database).Save(work);
        var spans = new SegmentRepository(database);

        // The second Switch at 10:00 ends the first span at 10:00.
        var first = spans.Switch(work.Id, At(9), SegmentSource.Timer);
        var second = spans.Switch(work.Id, At(10), SegmentSource.Timer);
        // 9:30 is before the open span's 10:00 start, so the span ends at 10:00 and has zero
        // length.
        spans.EndOpen(At(9, 30));

        Assert.Equal([first with { End = At(10) }, second with { End = At(10) }], spans.Between(At(0), At(23)));
    }

    [Fact]
    public void ATagRunsAsTheLiveProjectPickedMostRecentlyUnderIt()
    {
        using var temp = new Temp();
        var database = temp.Database();
        // Alpha is archived and is passed over. Beta and Gamma are live under the same tag.
        var (archived, beta, gamma) = (Project("Alpha", archived: true), Project("Beta"), Project("Gamma"));
        Tag(database, "Acme", archived, beta, gamma);
        var spans = new SegmentRepository(database);
        var acme = new TagRef("Client", "Acme").ChoiceId;

        // Switch is given the tag's choice id, not a project id. With no earlier pick it lands on
        // Beta.
        var first = spans.Switch(acme, At(9), SegmentSource.Timer);
        Assert.Equal(beta.Id, first.ProjectId);
        // PickAnother moves the open span to Gamma, the other live project under the tag, and
        // reports true.
        Assert.True(spans.PickAnother(first.Id));
        Assert.Equal(gamma.Id, spans.Open()!.ProjectId);

        // A fresh switch to the tag reuses Gamma, the latest pick, and records the tag in
        // PickedFrom.
        var second = spans.Switch(acme, At(10), SegmentSource.Timer);
        Assert.Equal((gamma.Id, acme), (second.ProjectId, second.PickedFrom!.ChoiceId));
    }

    [Fact]
    public void PickAnotherIsFalseWhenTheTagHasNoOtherProject()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var only = Project("Only");
        Tag(database, "Acme", only);
        var spans = new SegmentRepository(database);

        var span = spans.Switch(new TagRef("Client", "Acme").ChoiceId, At(9), SegmentSource.Timer);

        // With a single project under the tag there is nowhere to move. PickAnother returns false
        // and the span stays put.
        Assert.False(spans.PickAnother(span.Id));
        Assert.Equal(only.Id, spans.Open()!.ProjectId);
    }

    [Fact]
    public void ASavedSetRunsAsAProjectCarryingAllItsTags()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var (acmeOnly, acmeDev) = (Project("A"), Project("B"));
        Tag(database, "Acme", acmeOnly, acmeDev);
        new ProjectTagRepository(database).Set([acmeDev.Id], "Kind", "Dev");
        // The set needs both Kind=Dev and Client=Acme. Only B has both, so A, with Client=Acme
        // alone, is passed over.
        var set = TagSet.Of([new TagRef("Kind", "Dev"), new TagRef("Client", "Acme")]);
        new ProjectTagRepository(database).SaveSet(set);

        var span = new SegmentRepository(database).Switch(set.ChoiceId, At(9), SegmentSource.Timer);

        Assert.Equal(acmeDev.Id, span.ProjectId);
        // A new repository reads the stored span and still finds the set's choice id as
        // PickedFrom.
        Assert.Equal(set.ChoiceId, new SegmentRepository(database).Open()!.PickedFrom!.ChoiceId);
    }

    [Fact]
    public void WithNothingToPickATagRunsAsTheDefaultProject()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var fallback = Project("Fallback", isDefault: true);
        new ProjectRepository(database).Save(fallback);
        // The only project tagged Gone is archived, so the switch falls back to the default
        // project.
        Tag(database, "Gone", Project("Archived", archived: true));

        var span = new SegmentRepository(database).Switch(new TagRef("Client", "Gone").ChoiceId, At(9), SegmentSource.Manual);

        Assert.Equal(fallback.Id, span.ProjectId);
    }

    [Fact]
    public void UpdateBackToTheSpansOwnProjectAndRestoreAfterDeleteKeepItsPick()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var acme = Project("Acme");
        Tag(database, "Acme", acme);
        var spans = new SegmentRepository(database);
        var span = spans.Switch(new TagRef("Client", "Acme").ChoiceId, At(9), SegmentSource.Timer);

        // The span keeps its own project, its start moves to 8:00, and the null end leaves it
        // open.
        spans.Update(span.Id, acme.Id, At(8), null);
        var updated = spans.Open()!;
        spans.Delete(span.Id);
        // Restoring the updated record after Delete brings back both the 8:00 start and the
        // Client=Acme pick.
        spans.Restore(updated);

        Assert.Equal((At(8), "Acme"), (spans.Open()!.Start, spans.Open()!.PickedFrom!.Tags[0].Value));
    }

    [Fact]
    public void BreaksKeepOneOpenAndTakeOutSplitsThem()
    {
        using var temp = new Temp();
        var breaks = new BreakRepository(temp.Database());
        var regular = Guid.NewGuid();

        // Lunch opens at 10:00 linked to a regular break. The expected result shows it ended at
        // 11:00 when coffee started, so only one break stays open.
        var lunch = breaks.Start(At(10), regular);
        Assert.Equal(lunch, breaks.Open());
        var coffee = breaks.Start(At(11));
        breaks.EndOpen(At(11, 10));
        // Taking out 10:20–10:40 cuts the middle from lunch. That leaves 10:00–10:20 and
        // 10:40–11:00, both still linked to the regular break. Neither keeps lunch's id, while
        // coffee keeps its own.
        breaks.TakeOut(At(10, 20), At(10, 40));

        Assert.Null(breaks.Open());
        Assert.Equal(
            [(At(10), At(10, 20), regular), (At(10, 40), At(11), regular), (At(11), At(11, 10), (Guid?)null)],
            breaks.Between(At(0), At(23)).Select(b => (b.Start, b.End!.Value, b.RegularBreakId)));
        Assert.DoesNotContain(breaks.Between(At(0), At(23)), b => b.Id == lunch.Id);
        Assert.Contains(breaks.Between(At(0), At(23)), b => b.Id == coffee.Id);
    }

    [Fact]
    public void AwayResolutionsAreAddedUpdatedAndRemoved()
    {
        using var temp = new Temp();
        var database = temp.Database();
        var acme = Project("Acme");
        Tag(database, "Acme", acme);
        var resolutions = new ResolutionRepository(database);

        // The resolution is added with a tag choice id and is resolved to Acme, the only project
        // under that tag.
        var work = resolutions.Add(At(9), At(10), ResolvedAs.Work, new TagRef("Client", "Acme").ChoiceId, At(12));
        var removed = resolutions.Add(At(11), At(12), ResolvedAs.Private, null, At(12));
        // Update takes a new start, end and kind but no project, so the project resolved at Add
        // stays.
        resolutions.Update(work.Id, At(9), At(10, 30), ResolvedAs.Break);
        resolutions.Remove(removed.Id);

        Assert.Equal(acme.Id, work.ProjectId);
        // Only the updated resolution remains, ending at 10:30 as a break.
        Assert.Equal([work with { End = At(10, 30), ResolvedAs = ResolvedAs.Break }], resolutions.Between(At(0), At(23)));
    }

    /// <summary>
    /// Saves each project, then tags all of them Client with the given value in one Set call.
    /// </summary>
    private static void Tag(Database database, string client, params Project[] projects)
    {
        foreach (var project in projects)
        {
            new ProjectRepository(database).Save(project);
        }

        new ProjectTagRepository(database).Set(projects.Select(p => p.Id), "Client", client);
    }
}

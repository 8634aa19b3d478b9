// Records a timed span on a tag in one database, then hands the data to a second copy through a share folder.
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data;
using TaskbarTimesheet.Data.Repositories;
using TaskbarTimesheet.Data.Sync;

// The folder is created if missing, or a fresh temporary one is used, so both databases and the
// share folder sit side by side.
var folder = args.Length > 0 ? Directory.CreateDirectory(args[0]).FullName : Directory.CreateTempSubdirectory("timesheet-example-").FullName;
Console.WriteLine($"Databases in {folder}");

var first = new Database(Path.Combine(folder, "first.db"));
var projects = new ProjectRepository(first);
var (website, support) = (new Project(Guid.NewGuid(), "Acme website", "#3366cc", false, false, true, []),
    new Project(Guid.NewGuid(), "Acme support", "#cc6633", false, false, true, []));
projects.Save(website);
projects.Save(support);
var acme = new TagRef("Client", "Acme");
new ProjectTagRepository(first).Set([website.Id, support.Id], acme.Key, acme.Value);

var spans = new SegmentRepository(first);
var now = DateTimeOffset.Now;
// The timer is switched onto the tag's ChoiceId, not onto a project id; the listing below expects
// each span to name a saved project.
spans.Switch(acme.ChoiceId, now.AddHours(-1), SegmentSource.Timer);
spans.EndOpen(now);

var names = projects.All().ToDictionary(p => p.Id, p => p.Name);
Console.WriteLine("Spans recorded in the first copy:");
foreach (var span in spans.Between(now.AddDays(-1), now.AddDays(1)))
{
    var tags = span.PickedFrom is { } set ? string.Join(", ", set.Tags.Select(t => $"{t.Key}={t.Value}")) : "-";
    // names[span.ProjectId] throws if a span names a project that is not among the saved ones.
    Console.WriteLine($"  {span.Start.ToLocalTime():HH:mm}-{span.End?.ToLocalTime():HH:mm}  {names[span.ProjectId]}  (picked by {tags})");
}

var second = new Database(Path.Combine(folder, "second.db"));
var share = Path.Combine(folder, "share");
var (firstCopy, secondCopy) = (new ShareFolder(first, share, "first", () => DateTimeOffset.UtcNow),
    new ShareFolder(second, share, "second", () => DateTimeOffset.UtcNow));
// Both copies join the same share folder before the first exports and the second imports.
firstCopy.Join();
secondCopy.Join();
Console.WriteLine($"Exported {firstCopy.Export()} rows, the second copy applied {secondCopy.Import()}.");
Console.WriteLine("Projects in the second copy:");
foreach (var project in new ProjectRepository(second).All())
{
    Console.WriteLine($"  {project.Name}");
}

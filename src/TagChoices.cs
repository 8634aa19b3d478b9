using System.Data.Common;
using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Core.Rules;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>
/// How a choice resolves to the project a timer runs as, and how picks are remembered.
///
/// A choice is either a real project, a single tag or a stored set of tags. A real project
/// runs as itself. A tag or a set picks among the live projects it seats, and falls back to
/// the default project when nothing can be picked. A set is stored under the one key
/// <c>#set</c>, with the set's choice id as its value.
/// </summary>
internal static class TagChoices
{
    /// <summary>The one key a set of tags is stored under.</summary>
    public const string SetKey = "#set";

    /// <summary>
    /// Resolves what <paramref name="projectId"/> runs as, together with the tags it was
    /// picked by. <paramref name="except"/> is handed on to the picker.
    /// </summary>
    public static (Guid ProjectId, TagSet? Tags) Resolve(
        SqliteConnection connection, SqliteTransaction transaction, Guid projectId, Guid? except = null)
    {
        // A real project runs as that project, unless a redo asks for another one.
        if (except is null && IsProject(connection, transaction, projectId))
            return (projectId, null);

        // The tag lookup is rebuilt on every call. A tag whose projects are all archived is still
        // found here, but with an empty pool.
        if (Tagged(connection, transaction).TryGetValue(projectId, out (TagRef Tag, List<Guid> Projects) seats))
        {
            // Only Random is honoured as stored. Every other stored order, and a missing one, runs
            // as MostRecent.
            var order = OrderOf(connection, transaction, seats.Tag) == TagOrder.Random
                ? TagOrder.Random
                : TagOrder.MostRecent;
            // Last picks are read under this tag's own key and value, so picks made through a set
            // never count toward a single tag.
            var lastPicked = LastPicked(connection, transaction, seats.Tag.Key, seats.Tag.Value);

            // The tag is what the pick was made by; with nothing to pick and no default
            // project the choice runs as itself.
            var picked = TagPicker.Pick(seats.Projects, lastPicked, order, Random.Shared, except) ??
                         DefaultProject(connection, transaction);
            // The tag is returned even when the project came from the default fallback. Only when
            // neither a pick nor a default exists does the choice run as itself, with no tags.
            return picked is { } tagPick ? (tagPick, TagSet.Of([seats.Tag])) : (projectId, null);
        }

        if (SetOf(connection, transaction, projectId) is { } set)
        {
            var inSet = InSet(connection, transaction, set);
            // Set picks are keyed by SetKey and the set's id as text. This must match how Note
            // writes a set, or earlier picks are never seen.
            var lastPicked = LastPicked(connection, transaction, SetKey, SqlValues.ToDb(projectId));

            // A set's order is fixed at MostRecent, whatever any single tag of it carries.
            var picked = TagPicker.Pick(inSet, lastPicked, TagOrder.MostRecent, Random.Shared, except) ??
                         DefaultProject(connection, transaction);
            return picked is { } setPick ? (setPick, set) : (projectId, null);
        }

        // This is reached for an id that is neither a tag nor a set. It is also reached for a real
        // project when a redo gives an exception.
        return (DefaultProject(connection, transaction) ?? projectId, null);
    }

    /// <summary>Records the tags a segment was picked by, or forgets its pick when it carries none.</summary>
    public static void Note(
        SqliteConnection connection, SqliteTransaction transaction,
        Guid segmentId, Guid projectId, TagSet? from, DateTimeOffset at)
    {
        // Without a tag source the segment's old pick is dropped, so it no longer weighs in
        // LastPicked.
        if (from is null)
        {
            using var delete = SqlValues.Command(connection, transaction,
                "DELETE FROM tag_picks WHERE segment_id = @id;", ("@id", SqlValues.ToDb(segmentId)));
            delete.ExecuteNonQuery();
            return;
        }

        // A single tag is stored under its own key and value, and a set under SetKey with its id.
        // Resolve reads picks back with exactly these pairs.
        var (key, value) = from.IsSingle ? (from.Tags[0].Key, from.Tags[0].Value) : (SetKey, SqlValues.ToDb(from.ChoiceId));

        // A segment holds at most one pick row. Re-noting it replaces the old pick rather than
        // adding a second one.
        using var upsert = SqlValues.Command(connection, transaction,
            "INSERT INTO tag_picks (segment_id, key, value, project_id, at) " +
            "VALUES (@id, @key, @value, @project, @at) " +
            "ON CONFLICT (segment_id) DO UPDATE SET key = excluded.key, value = excluded.value, " +
            "project_id = excluded.project_id, at = excluded.at;",
            ("@id", SqlValues.ToDb(segmentId)), ("@key", key), ("@value", value),
            ("@project", SqlValues.ToDb(projectId)), ("@at", SqlValues.ToDb(at)));
        upsert.ExecuteNonQuery();
    }

    /// <summary>Rebuilds the tags a stored pick was made by.</summary>
    public static TagSet FromPick(string key, string value, string? setTags)
        => key == SetKey ? TagSet.Decode(setTags) : TagSet.Of([new TagRef(key, value)]);

    /// <summary>Stores a set unless one with the same id is already stored.</summary>
    public static void Save(
        SqliteConnection connection, SqliteTransaction transaction, TagSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        // An id already stored keeps its first encoding, and a later save with the same id changes
        // nothing.
        using var insert = SqlValues.Command(connection, transaction,
            "INSERT INTO tag_sets (id, tags) VALUES (@id, @tags) " +
            "ON CONFLICT (id) DO NOTHING;",
            ("@id", SqlValues.ToDb(set.ChoiceId)), ("@tags", set.Encode()));
        insert.ExecuteNonQuery();
    }

    /// <summary>The instant each of the pool's seats was last picked, missing where never picked.</summary>
    private static Dictionary<Guid, DateTimeOffset> LastPicked(
        SqliteConnection connection, SqliteTransaction transaction, string key, string value)
    {
        var picked = new Dictionary<Guid, DateTimeOffset>();

        // A project picked several times counts only by its newest pick.
        using var command = SqlValues.Command(connection, transaction,
            "SELECT project_id, MAX(at) FROM tag_picks WHERE key = @key AND value = @value GROUP BY project_id;",
            ("@key", key), ("@value", value));
        using var reader = command.ExecuteReader();

        while (reader.Read())
            picked[SqlValues.Id(reader, 0)] = SqlValues.Instant(reader, 1);

        return picked;
    }

    /// <summary>
    /// Projects by the tag they seat, keyed by the tag's choice id. Archived projects are left
    /// out of the pool.
    /// </summary>
    private static Dictionary<Guid, (TagRef Tag, List<Guid> Projects)> Tagged(
        SqliteConnection connection, SqliteTransaction transaction)
    {
        var tagged = new Dictionary<Guid, (TagRef Tag, List<Guid> Projects)>();

        using (var command = SqlValues.Command(connection, transaction,
            "SELECT t.key, t.value, p.id, p.archived FROM project_tags t " +
            "JOIN projects p ON p.id = t.project_id ORDER BY p.name COLLATE NOCASE;"))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                var tag = new TagRef(reader.GetString(0), reader.GetString(1));
                var key = tag.ChoiceId;

                // The tag's entry is created before the archived check, so a tag seating only
                // archived projects still resolves as a tag.
                if (!tagged.TryGetValue(key, out var seats))
                    tagged[key] = seats = (tag, []);

                // Any nonzero archived value keeps the project out of the pool.
                if (reader.GetInt64(3) == 0)
                    seats.Projects.Add(SqlValues.Id(reader, 2));
            }
        }

        return tagged;
    }

    /// <summary>Every live project the set matches, in name order.</summary>
    private static List<Guid> InSet(
        SqliteConnection connection, SqliteTransaction transaction, TagSet set)
    {
        // Rows arrive one per tag, so they are gathered per project before matching.
        var tags = new Dictionary<Guid, List<TagRef>>();
        var order = new List<Guid>();

        using var command = SqlValues.Command(connection, transaction,
            "SELECT p.id, t.key, t.value FROM project_tags t " +
            "JOIN projects p ON p.id = t.project_id WHERE p.archived = 0 " +
            "ORDER BY p.name COLLATE NOCASE;");
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            var id = SqlValues.Id(reader, 0);
            if (!tags.TryGetValue(id, out var row))
            {
                tags[id] = row = [];
                // A project's first row fixes its place, which keeps the name order of the query.
                order.Add(id);
            }
            row.Add(new TagRef(reader.GetString(1), reader.GetString(2)));
        }

        // The set is matched against all of a project's tags at once, not row by row.
        return order.Where(id => set.Matches(tags[id])).ToList();
    }

    /// <summary>A choice's set, or none when it is not one.</summary>
    private static TagSet? SetOf(SqliteConnection connection, SqliteTransaction transaction, Guid id)
    {
        using var command = SqlValues.Command(connection, transaction,
            "SELECT tags FROM tag_sets WHERE id = @id;", ("@id", SqlValues.ToDb(id)));

        return TagSet.Decode(command.ExecuteScalar() as string);
    }

    /// <summary>Whether <paramref name="id"/> names a stored project.</summary>
    private static bool IsProject(SqliteConnection connection, SqliteTransaction transaction, Guid id)
    {
        using var command = SqlValues.Command(connection, transaction,
            "SELECT EXISTS (SELECT 1 FROM projects WHERE id = @id);", ("@id", SqlValues.ToDb(id)));

        // EXISTS yields an integer, which SQLite returns as long, so the compare must be against
        // 1L.
        return command.ExecuteScalar() is 1L;
    }

    /// <summary>The order the user stored on <paramref name="tag"/>, most recently used when none was.</summary>
    private static TagOrder OrderOf(
        SqliteConnection connection, SqliteTransaction transaction, TagRef tag)
    {
        using var command = SqlValues.Command(connection, transaction,
            "SELECT ord FROM tag_orders WHERE key = @key AND value = @value;",
            ("@key", tag.Key), ("@value", tag.Value));

        // A missing or unparseable stored order falls back to MostRecent.
        return command.ExecuteScalar() is string stored && Enum.TryParse(stored, out TagOrder order)
            ? order
            : TagOrder.MostRecent;
    }

    /// <summary>The default project's id, or none while none is defined.</summary>
    private static Guid? DefaultProject(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = SqlValues.Command(connection, transaction,
            "SELECT id FROM projects WHERE is_default = 1;");

        // With more than one default row, only the first row returned is used. A non-text or
        // malformed id counts as no default.
        return command.ExecuteScalar() is string id && Guid.TryParse(id, out var guid) ? guid : null;
    }
}

/*
 * Stores time spans in the segments table and keeps each span's tag pick in step with its row.
 * Every mutating method runs its statements inside one database.Write callback, so the tag-pick
 * note and the segment row change in the same transaction. TagChoices.Resolve picks the project
 * and tags, and the project it returns is the one stored, which may differ from the id passed in.
 * All reads go through the static Query, which joins each span to the pick recorded for its
 * current project.
 */
using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>Recorded spans, and the single open one that IS the current project. Spans don't
/// overlap: anything that seizes the clock ends whatever was running (SpanRows.EndOpen).</summary>
public sealed class SegmentRepository
{
    private readonly Database database;
    /// <summary>
    /// Handed to SpanRows.EndOpen; the SQL elsewhere in this class names segments directly.
    /// </summary>
    private const string Table = "segments";

    public SegmentRepository(Database database)
    {
        this.database = database;
    }

    /// <summary>Ends the open span at `at` and, given a project, begins a new one there; null
    /// only stops. Returns the span it began. The project's tag pick is resolved when the
    /// timer moves onto it.</summary>
    public Segment Switch(Guid? projectId, DateTimeOffset at, SegmentSource source)
    {
        // Set inside the Write callback and read after it returns; it stays null when projectId is
        // null.
        Segment? started = null;
        database.Write((connection, transaction) =>
        {
            // Ending the running span first leaves the new row as the only open one. EndOpen sets
            // end_at to MAX(start_at, at), so a switch at 09:58 on a span started at 10:00 gives a
            // zero-length span ending at 10:00, not one ending before it starts.
            SpanRows.EndOpen(connection, transaction, Table, at);
            if (projectId is not { } project)
            {
                return;
            }

            // Resolve can return a different project than the one asked for, and that chosen
            // project, not `project`, is what the new row and the returned span carry.
            var (projectChoice, pick) = TagChoices.Resolve(connection, transaction, project);
            started = new Segment(Guid.NewGuid(), at, null, projectChoice, source) { PickedFrom = pick };
            // A pick is noted only when Resolve produced one.
            if (pick is not null)
            {
                TagChoices.Note(connection, transaction, started.Id, projectChoice, pick, at);
            }
            // end_at is written as NULL, so this row becomes the open span.
            using var command = SqlValues.Command(
                connection,
                transaction,
                "INSERT INTO segments (id, start_at, end_at, project_id, source, note) " +
                "VALUES (@id, @start, NULL, @project, @source, NULL);",
                ("@id", SqlValues.ToDb(started.Id)),
                ("@start", SqlValues.ToDb(at)),
                ("@project", SqlValues.ToDb(projectChoice)),
                ("@source", source.ToString()));
            command.ExecuteNonQuery();
        });
        return started!;
    }

    /// <summary>Exact round trip for the undo of a deletion, its tag pick included.</summary>
    public void Restore(Segment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        database.Write((connection, transaction) =>
        {
            // The pick is noted at the span's own start before the row is written back, as Switch
            // and Add do. PickedFrom may be null here.
            TagChoices.Note(connection, transaction, segment.Id, segment.ProjectId, segment.PickedFrom, segment.Start);
            // This is an upsert: if the id still exists, every column is overwritten with the
            // saved values, so restoring twice leaves the same row.
            using var command = SqlValues.Command(
                connection,
                transaction,
                "INSERT INTO segments (id, start_at, end_at, project_id, source, note) " +
                "VALUES (@id, @start, @end, @project, @source, @note) " +
                "ON CONFLICT (id) DO UPDATE SET start_at = excluded.start_at, end_at = excluded.end_at, " +
                "project_id = excluded.project_id, source = excluded.source, note = excluded.note;",
                ("@id", SqlValues.ToDb(segment.Id)),
                ("@start", SqlValues.ToDb(segment.Start)),
                ("@end", SqlValues.ToDb(segment.End)),
                ("@project", SqlValues.ToDb(segment.ProjectId)),
                ("@source", segment.Source.ToString()),
                ("@note", SqlValues.ToDb(segment.Note)));
            command.ExecuteNonQuery();
        });
    }

    /// <summary>A closed span with its own note. The chosen tags are remembered against
    /// `start`; an existing id replaces that span.</summary>
    public Segment Add(
        Guid projectId,
        DateTimeOffset start,
        DateTimeOffset end,
        string? note = null,
        Guid? id = null,
        SegmentSource source = SegmentSource.Manual)
    {
        // Blank or whitespace-only notes are stored as NULL and others are trimmed, so "  fix bug
        // " becomes "fix bug".
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        var segment = new Segment(id ?? Guid.NewGuid(), start, end, projectId, source, note);
        database.Write((connection, transaction) =>
        {
            var (projectChoice, pick) = TagChoices.Resolve(connection, transaction, projectId);
            // The returned span carries the resolved project and pick rather than the projectId
            // argument.
            segment = segment with { ProjectId = projectChoice, PickedFrom = pick };
            // When the caller supplies an id and Resolve gives no pick, Note still runs, with a
            // null pick.
            if (pick is not null || id is not null)
            {
                // An edited span keeps its id; its tags are noted at its start.
                TagChoices.Note(connection, transaction, segment.Id, projectChoice, pick, start);
            }
            // This uses the same upsert as Restore: an existing id has all its columns replaced,
            // including source and note.
            using var command = SqlValues.Command(
                connection,
                transaction,
                "INSERT INTO segments (id, start_at, end_at, project_id, source, note) " +
                "VALUES (@id, @start, @end, @project, @source, @note) " +
                "ON CONFLICT (id) DO UPDATE SET start_at = excluded.start_at, end_at = excluded.end_at, " +
                "project_id = excluded.project_id, source = excluded.source, note = excluded.note;",
                ("@id", SqlValues.ToDb(segment.Id)),
                ("@start", SqlValues.ToDb(start)),
                ("@end", SqlValues.ToDb(end)),
                ("@project", SqlValues.ToDb(segment.ProjectId)),
                ("@source", source.ToString()),
                ("@note", SqlValues.ToDb(note)));
            command.ExecuteNonQuery();
        });
        return segment;
    }

    /// <summary>Moving a span: a new project and tag choice is a new decision at the span's
    /// START; an open span keeps its open end. Moving back to the project the span still
    /// carries keeps the tags it already has.</summary>
    public void Update(Guid id, Guid projectId, DateTimeOffset start, DateTimeOffset? end)
    {
        database.Write((connection, transaction) =>
        {
            // This is non-null only when the span already belongs to projectId and has a pick
            // recorded for it. In that case neither Resolve nor Note runs, so the existing tags
            // and the time they were noted survive the move.
            var kept = KeptPick(connection, transaction, id, projectId);
            var (projectChoice, pick) = kept is not null
                ? (projectId, kept)
                : TagChoices.Resolve(connection, transaction, projectId);
            // Otherwise the fresh choice is noted at the new start, not the old one.
            if (kept is null)
            {
                TagChoices.Note(connection, transaction, id, projectChoice, pick, start);
            }
            // The CASE keeps an open span open whatever `end` is passed, while a closed span takes
            // `end` as given.
            using var command = SqlValues.Command(
                connection,
                transaction,
                "UPDATE segments SET project_id = @project, start_at = @start, " +
                "end_at = CASE WHEN end_at IS NULL THEN NULL ELSE @end END WHERE id = @id;",
                ("@id", SqlValues.ToDb(id)),
                ("@project", SqlValues.ToDb(projectChoice)),
                ("@start", SqlValues.ToDb(start)),
                ("@end", SqlValues.ToDb(end)));
            command.ExecuteNonQuery();
        });
    }

    public void SetNote(Guid id, string? note)
    {
        // Notes are normalised the same way as in Add.
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        database.Write((connection, transaction) =>
        {
            using var command = SqlValues.Command(connection, transaction,
                "UPDATE segments SET note = @note WHERE id = @id;",
                ("@id", SqlValues.ToDb(id)),
                ("@note", SqlValues.ToDb(note)));
            command.ExecuteNonQuery();
        });
    }

    public void Delete(Guid id)
    {
        database.Write((connection, transaction) =>
        {
            using (var command = SqlValues.Command(
                connection,
                transaction,
                "DELETE FROM segments WHERE id = @id;",
                ("@id", SqlValues.ToDb(id))))
            {
                command.ExecuteNonQuery();
                // After the row is deleted, Note is called for the same id with an empty project,
                // no pick and the earliest instant, inside the delete's transaction.
                TagChoices.Note(connection, transaction, id, Guid.Empty, null, DateTimeOffset.MinValue);
            }
        });
    }

    /// <summary>Re-rolls a chosen tag. Returns whether the span actually moved to another
    /// project.</summary>
    public bool PickAnother(Guid id)
    {
        // This is set only after the UPDATE runs; every early return leaves it false.
        var changed = false;
        database.Write((connection, transaction) =>
        {
            // The span is looked up by id through the shared query, with an unbounded range so
            // only the id filter applies.
            var segment = Query(connection, transaction, "s.id = @id", DateTimeOffset.MinValue, DateTimeOffset.MaxValue, id).FirstOrDefault();
            // A span with no recorded pick for its current project cannot be re-rolled.
            if (segment?.PickedFrom is not { } pick)
            {
                return;
            }
            // The choice is resolved again from the same choice id, passing the span's current
            // project.
            var (projectId, reroll) = TagChoices.Resolve(connection, transaction, pick.ChoiceId, segment.ProjectId);
            // A re-roll that lands on the same project changes nothing, and no note is written.
            if (reroll is null || projectId == segment.ProjectId)
            {
                return;
            }
            // The new pick is noted at the span's original start, as Update does for a moved span.
            TagChoices.Note(connection, transaction, id, projectId, reroll, segment.Start);
            using (var command = SqlValues.Command(connection, transaction,
                "UPDATE segments SET project_id = @project WHERE id = @id;",
                ("@id", SqlValues.ToDb(id)),
                ("@project", SqlValues.ToDb(projectId))))
            {
                command.ExecuteNonQuery();
                changed = true;
            }
        });
        return changed;
    }

    /// <summary>The pick a span carries for this project, if the span still belongs to it;
    /// null otherwise.</summary>
    private static TagSet? KeptPick(SqliteConnection connection, SqliteTransaction? transaction, Guid id, Guid projectId)
    {
        // Joining segments makes the pick count only while the span's current project equals
        // projectId. The tag_sets join fills the tags column only for '#set' picks.
        using var command = SqlValues.Command(connection, transaction,
            "SELECT t.key, t.value, ts.tags FROM tag_picks t "
            + "JOIN segments s ON s.id = t.segment_id "
            + "LEFT JOIN tag_sets ts ON t.key = '#set' AND ts.id = t.value "
            + "WHERE t.segment_id = @id AND s.project_id = @project AND t.project_id = @project;",
            ("@id", SqlValues.ToDb(id)),
            ("@project", SqlValues.ToDb(projectId)));
        using var reader = command.ExecuteReader();
        // Only the first matching row is read.
        return reader.Read()
            ? TagChoices.FromPick(reader.GetString(0), reader.GetString(1), SqlValues.OptionalText(reader, 2))
            : null;
    }

    public void EndOpen(DateTimeOffset at)
    {
        // This ends any open span in its own write without starting another.
        database.Write((connection, transaction) => SpanRows.EndOpen(connection, transaction, Table, at));
    }

    /// <summary>
    /// Rows are ordered by start, so if several are open the one that started latest is returned;
    /// the result is null when none is open.
    /// </summary>
    public Segment? Open()
    {
        return Query(
            "end_at IS NULL",
            DateTimeOffset.MinValue,
            DateTimeOffset.MaxValue).LastOrDefault();
    }

    /// <summary>Spans overlapping [from, to), clipping is the caller's job.</summary>
    public IReadOnlyList<Segment> Between(DateTimeOffset from, DateTimeOffset to)
    {
        // The overlap is half-open. For [09:00, 10:00), a span from 08:00 to 09:00 is left out and
        // one from 08:00 to 09:01 is included. An open span counts if it started before 10:00.
        return Query("start_at < @to AND (end_at IS NULL OR end_at > @from)", from, to);
    }

    private List<Segment> Query(string where, DateTimeOffset from, DateTimeOffset to)
    {
        // Column names get the s. prefix because the query joins the tag tables. "end_at" does not
        // occur inside "start_at", so the two replacements don't collide. @id is bound to null on
        // this path.
        return database.Read(connection => Query(connection, null, where.Replace("start_at", "s.start_at", StringComparison.Ordinal).Replace("end_at", "s.end_at", StringComparison.Ordinal),
            from,
            to,
            null));
    }

    private static List<Segment> Query(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string where,
        DateTimeOffset from,
        DateTimeOffset to,
        Guid? id)
    {
        // The tag_picks join matches on the span's current project as well as its id, so picks
        // noted under an earlier project don't attach. The where text is spliced into the SQL, not
        // bound as a parameter.
        using var command = SqlValues.Command(
            connection,
            transaction,
            "SELECT s.id, s.start_at, s.end_at, s.project_id, s.source, s.note, t.key, t.value, ts.tags FROM segments s " +
            "LEFT JOIN tag_picks t ON t.segment_id = s.id AND t.project_id = s.project_id " +
            "LEFT JOIN tag_sets ts ON t.key = '#set' AND ts.id = t.value " +
            "WHERE " + where + " ORDER BY s.start_at;",
            ("@from", SqlValues.ToDb(from)),
            ("@to", SqlValues.ToDb(to)),
            ("@id", SqlValues.ToDb(id)));
        using var reader = command.ExecuteReader();
        var spans = new List<Segment>();
        // Each row becomes one Segment, and the LEFT JOINs keep spans that have no pick.
        while (reader.Read())
        {
            spans.Add(new Segment(
                SqlValues.Id(reader, 0),
                SqlValues.Instant(reader, 1),
                SqlValues.OptionalInstant(reader, 2),
                SqlValues.Id(reader, 3),
                SqlValues.Enum<SegmentSource>(reader, 4),
                SqlValues.OptionalText(reader, 5))
            {
                // Null when no pick is recorded for the span's project.
                PickedFrom = reader.IsDBNull(6)
                    ? null
                    : TagChoices.FromPick(reader.GetString(6), reader.GetString(7), SqlValues.OptionalText(reader, 8)),
            });
        }
        return spans;
    }
}

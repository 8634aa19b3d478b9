/*
 * Stores away-time resolutions: a span, a ResolvedAs kind and an optional project. Add passes a
 * chosen project through TagChoices.Resolve. It records the returned set through TagChoices.Note
 * when there is one, then upserts the row, all in one write. The record that Add returns carries
 * the resolved project id. Update changes the span and kind, Remove deletes a row, and Between
 * returns the resolutions that overlap a window, in creation order.
 */
using System;
using System.Collections.Generic;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

public sealed class ResolutionRepository
{
    private readonly Database _database;

    public ResolutionRepository(Database database)
    {
        _database = database;
    }

    public AwayResolution Add(
        DateTimeOffset start,
        DateTimeOffset end,
        ResolvedAs resolvedAs,
        Guid? projectId,
        DateTimeOffset now,
        Guid? id = null)
    {
        // A caller-supplied id makes Add rewrite that row through the upsert below. Otherwise a
        // new id is generated.
        var placeholder = id ?? Guid.NewGuid();
        var resolution = new AwayResolution(placeholder, start, end, resolvedAs, projectId);

        _database.Write((connection, transaction) =>
        {
            // With no project chosen, Resolve is skipped and project_id is stored as NULL.
            if (projectId is { } chosen)
            {
                var (project, set) = TagChoices.Resolve(connection, transaction, chosen);
                // The project returned by Resolve replaces the chosen id, so the stored row and
                // the returned record agree.
                resolution = resolution with { ProjectId = project };
                if (set is not null)
                {
                    TagChoices.Note(connection, transaction, resolution.Id, project, set, start);
                }
            }

            // created_at is left out of the update list, so re-adding an existing id keeps its
            // original creation time and its place in Between's ordering.
            const string sql = """
                INSERT INTO away_resolutions (id, start_at, end_at, kind, project_id, created_at)
                VALUES (@id, @start, @end, @kind, @project, @created)
                ON CONFLICT (id) DO UPDATE SET start_at = excluded.start_at, end_at = excluded.end_at,
                    kind = excluded.kind, project_id = excluded.project_id;
                """;

            using var command = SqlValues.Command(connection, transaction, sql,
                ("@id", SqlValues.ToDb(resolution.Id)),
                ("@start", SqlValues.ToDb(start)),
                ("@end", SqlValues.ToDb(end)),
                ("@kind", resolvedAs.ToString()),
                ("@project", SqlValues.ToDb(resolution.ProjectId)),
                ("@created", SqlValues.ToDb(now)));
            command.ExecuteNonQuery();
        });

        return resolution;
    }

    /// <summary>
    /// Moves a resolution's span and changes its kind; its project stays as it was.
    /// </summary>
    public void Update(Guid id, DateTimeOffset start, DateTimeOffset end, ResolvedAs resolvedAs) =>
        _database.Write((connection, transaction) =>
        {
            // project_id is not touched. An id with no row updates nothing and raises no error.
            const string sql = """
                UPDATE away_resolutions SET start_at = @start, end_at = @end, kind = @kind WHERE id = @id;
                """;

            using var command = SqlValues.Command(connection, transaction, sql,
                ("@id", SqlValues.ToDb(id)),
                ("@start", SqlValues.ToDb(start)),
                ("@end", SqlValues.ToDb(end)),
                ("@kind", resolvedAs.ToString()));
            command.ExecuteNonQuery();
        });

    public void Remove(Guid id) =>
        _database.Write((connection, transaction) =>
        {
            const string sql = "DELETE FROM away_resolutions WHERE id = @id;";
            using var command = SqlValues.Command(connection, transaction, sql,
                ("@id", SqlValues.ToDb(id)));
            command.ExecuteNonQuery();
        });

    public IReadOnlyList<AwayResolution> Between(DateTimeOffset from, DateTimeOffset to) =>
        _database.Read(connection =>
        {
            // The overlap test is strict: with a 9:00–10:00 window, a resolution from 8:00 to 9:00
            // or from 10:00 to 11:00 is excluded. rowid breaks ties between equal created_at
            // values.
            const string sql =
                """
                SELECT id, start_at, end_at, kind, project_id FROM away_resolutions
                WHERE start_at < @to AND end_at > @from ORDER BY created_at, rowid;
                """;

            using var command = SqlValues.Command(connection, null, sql,
                ("@from", SqlValues.ToDb(from)),
                ("@to", SqlValues.ToDb(to)));
            using var reader = command.ExecuteReader();

            var resolutions = new List<AwayResolution>();
            while (reader.Read())
            {
                // The project column may be NULL, which is why it is read with OptionalId.
                resolutions.Add(new AwayResolution(
                    SqlValues.Id(reader, 0),
                    SqlValues.Instant(reader, 1),
                    SqlValues.Instant(reader, 2),
                    SqlValues.Enum<ResolvedAs>(reader, 3),
                    SqlValues.OptionalId(reader, 4)));
            }

            return resolutions;
        });
}

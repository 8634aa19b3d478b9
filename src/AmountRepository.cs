/*
 * Keeps flat-rate work entries in the amount_entries table, running each method's statements
 * inside one `Database.Write` or `Database.Read` callback with parameterised commands from
 * `SqlValues`. `SetHours` replaces every row for a date and project with at most one row. `Add`
 * always inserts a new row, after resolving its project through `TagChoices`. `Restore` writes an
 * entry back under its own id, `Update` and `Delete` address a row by id, and `ForDates` reads
 * rows back. Amounts are stored as whole seconds.
 */
using System.Data.Common;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>Flat-rate entries: work logged as an amount rather than against a clock.</summary>
public sealed class AmountRepository
{
    /// <summary>
    /// Every read and write goes through this object's `Read` and `Write` callbacks, which supply
    /// the connection and, for writes, the transaction.
    /// </summary>
    private readonly Database _database;

    public AmountRepository(Database database) => _database = database;

    public void SetHours(DateOnly date, Guid? projectId, TimeSpan amount, string? note = null)
        => _database.Write((connection, transaction) =>
        {
            // `IS` rather than `=`, so a null project matches rows that have no project; with `=`,
            // NULL never equals NULL and those rows would survive.
            using (var replace = SqlValues.Command(connection, transaction,
                       "DELETE FROM amount_entries WHERE date = @date AND project_id IS @project;",
                       ("@date", SqlValues.ToDb(date)), ("@project", SqlValues.ToDb(projectId))))
                replace.ExecuteNonQuery();
            // A zero or negative amount stops after the delete, so `SetHours(d, p, TimeSpan.Zero)`
            // clears that date and project.
            if (amount <= TimeSpan.Zero)
                return;
            // The cast truncates fractional seconds, so 90.7 seconds is stored as 90.
            using var insert = SqlValues.Command(connection, transaction,
                "INSERT INTO amount_entries (id, date, project_id, seconds, note) "
                + "VALUES (@id, @date, @project, @seconds, @note);",
                ("@id", SqlValues.ToDb(Guid.NewGuid())), ("@date", SqlValues.ToDb(date)),
                ("@project", SqlValues.ToDb(projectId)), ("@seconds", (long)amount.TotalSeconds),
                ("@note", SqlValues.ToDb(note)));
            insert.ExecuteNonQuery();
        });

    public AmountEntry Add(DateOnly date, Guid? projectId, TimeSpan amount, string? note,
        DateTimeOffset? start = null, DateTimeOffset? end = null)
    {
        // The entry is built before the write so the id inserted below is the same id passed to
        // `TagChoices.Note`.
        var entry = new AmountEntry(Guid.NewGuid(), date, projectId, amount, note)
        {
            Start = start,
            End = end,
        };
        _database.Write((connection, transaction) =>
        {
            if (projectId is { } project)
            {
                // The project is resolved first; when it brings tags, they are noted for the entry.
                var (resolved, tags) = TagChoices.Resolve(connection, transaction, project, null);
                // The returned entry carries the resolved project, which may differ from the
                // `projectId` the caller passed.
                entry = entry with { ProjectId = resolved };
                // Tags are noted at the entry's start, or at the current UTC time when no start
                // was given.
                if (tags is not null)
                    TagChoices.Note(connection, transaction, entry.Id, resolved, tags, start ?? DateTimeOffset.UtcNow);
            }

            using var insert = SqlValues.Command(connection, transaction,
                "INSERT INTO amount_entries (id, date, project_id, seconds, note, start_at, end_at) "
                + "VALUES (@id, @date, @project, @seconds, @note, @start, @end);",
                ("@id", SqlValues.ToDb(entry.Id)), ("@date", SqlValues.ToDb(date)),
                ("@project", SqlValues.ToDb(entry.ProjectId)), ("@seconds", (long)amount.TotalSeconds),
                ("@note", SqlValues.ToDb(note)), ("@start", SqlValues.ToDb(start)), ("@end", SqlValues.ToDb(end)));
            insert.ExecuteNonQuery();
        });
        // This returns only after the write callback has finished.
        return entry;
    }

    /// <summary>Put back a row under the identifier it was given, replacing any row with that
    /// identifier.</summary>
    public void Restore(AmountEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The id is inserted as given, and no project resolution or tag noting runs, so the row
        // comes back exactly as the entry describes it.
        _database.Write((connection, transaction) =>
        {
            using var insert = SqlValues.Command(connection, transaction,
                "INSERT OR REPLACE INTO amount_entries "
                + "(id, date, project_id, seconds, note, start_at, end_at) "
                + "VALUES (@id, @date, @project, @seconds, @note, @start, @end);",
                ("@id", SqlValues.ToDb(entry.Id)), ("@date", SqlValues.ToDb(entry.Date)),
                ("@project", SqlValues.ToDb(entry.ProjectId)), ("@seconds", (long)entry.Amount.TotalSeconds),
                ("@note", SqlValues.ToDb(entry.Note)), ("@start", SqlValues.ToDb(entry.Start)),
                ("@end", SqlValues.ToDb(entry.End)));
            insert.ExecuteNonQuery();
        });
    }

    /// <summary>Change a flat-rate entry's job and span, recomputing its length in seconds (never
    /// below zero). Identified by the row's own key.</summary>
    public void Update(Guid id, Guid? projectId, DateTimeOffset start, DateTimeOffset end)
        => _database.Write((connection, transaction) =>
        {
            // Date and note are left unchanged. An end before the start clamps the length to zero:
            // start 10:00 and end 09:30 gives -1800, which is stored as 0.
            using var update = SqlValues.Command(connection, transaction,
                "UPDATE amount_entries SET project_id = @project, seconds = @seconds, "
                + "start_at = @start, end_at = @end WHERE id = @id;",
                ("@id", SqlValues.ToDb(id)), ("@project", SqlValues.ToDb(projectId)),
                ("@seconds", (long)Math.Max(0, (end - start).TotalSeconds)),
                ("@start", SqlValues.ToDb(start)), ("@end", SqlValues.ToDb(end)));
            update.ExecuteNonQuery();
        });

    public void Delete(Guid id)
        => _database.Write((connection, transaction) =>
        {
            // An id with no row deletes nothing, and no error is raised.
            using var delete = SqlValues.Command(connection, transaction,
                "DELETE FROM amount_entries WHERE id = @id;", ("@id", SqlValues.ToDb(id)));
            delete.ExecuteNonQuery();
        });

    public IReadOnlyList<AmountEntry> ForDates(DateOnly from, DateOnly to)
        => _database.Read(connection =>
        {
            // Reads take no transaction. Both bounds are inclusive, so `from == to` returns a
            // single day.
            using var query = SqlValues.Command(connection, null,
                "SELECT id, date, project_id, seconds, note, start_at, end_at FROM amount_entries "
                + "WHERE date >= @from AND date <= @to ORDER BY date, start_at;",
                ("@from", SqlValues.ToDb(from)), ("@to", SqlValues.ToDb(to)));
            using var reader = query.ExecuteReader();
            var entries = new List<AmountEntry>();
            while (reader.Read())
                entries.Add(new AmountEntry(
                    SqlValues.Id(reader, 0),
                    SqlValues.Date(reader, 1),
                    SqlValues.OptionalId(reader, 2),
                    TimeSpan.FromSeconds(reader.GetInt64(3)),
                    SqlValues.OptionalText(reader, 4))
                {
                    Start = SqlValues.OptionalInstant(reader, 5),
                    End = SqlValues.OptionalInstant(reader, 6),
                });
            // The cast makes the lambda return `IReadOnlyList<AmountEntry>`, so `Read` yields that
            // type rather than `List`.
            return (IReadOnlyList<AmountEntry>)entries;
        });
}

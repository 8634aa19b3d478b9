/*
 * Keeps, for each destination and period start, a set of rows: a row key, a list of cell strings
 * stored as JSON, and a filled flag. For reads one period back, ordered by row key. Record upserts
 * rows keyed on (destination_id, period_start, row_key), after optionally clearing the whole
 * period first. The clear and the upserts share one write transaction.
 */
using System.Text.Json;

using Microsoft.Data.Sqlite;

using TaskbarTimesheet.Core.Rules;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>What each destination period last took in by copy — what the next automatic copy compares against.</summary>
public sealed class CopySnapshotRepository
{
    private readonly Database database;

    public CopySnapshotRepository(Database database)
    {
        this.database = database;
    }

    public IReadOnlyList<CopiedRow> For(Guid destinationId, DateOnly weekStart) => database.Read(connection =>
    {
        using var command = SqlValues.Command(connection, null,
            "SELECT row_key, cells_json, filled FROM copy_snapshots WHERE destination_id = @id AND period_start = @start ORDER BY row_key;",
            ("@id", SqlValues.ToDb(destinationId)), ("@start", SqlValues.ToDb(weekStart)));
        using var reader = command.ExecuteReader();
        var rows = new List<CopiedRow>();
        while (reader.Read())
        {
            // A cells column holding JSON null deserializes to null, which becomes an empty list.
            var cells = JsonSerializer.Deserialize<List<string>>(reader.GetString(1), DataJson.Options) ?? new List<string>();
            rows.Add(new CopiedRow(reader.GetString(0), cells, reader.GetInt64(2) != 0));
        }
        return rows;
    });

    /// <summary>Records what a copy wrote; <paramref name="replaceWeek"/> first forgets the whole period.</summary>
    public void Record(Guid destinationId, DateOnly weekStart, IReadOnlyList<CopiedRow> rows, DateTimeOffset at, bool replaceWeek)
    {
        ArgumentNullException.ThrowIfNull(rows);
        database.Write((connection, transaction) =>
        {
            // With replaceWeek, keys missing from rows disappear. Without it, they keep their old
            // snapshot. Example: stored A and B, then Record [B, C]: false leaves A, updated B and
            // C; true leaves B and C.
            if (replaceWeek)
            {
                using var clear = SqlValues.Command(connection, transaction,
                    "DELETE FROM copy_snapshots WHERE destination_id = @id AND period_start = @start;",
                    ("@id", SqlValues.ToDb(destinationId)), ("@start", SqlValues.ToDb(weekStart)));
                clear.ExecuteNonQuery();
            }
            foreach (var row in rows)
            {
                // copied_at is rewritten on every insert and update, but For does not read it.
                using var command = SqlValues.Command(connection, transaction,
                    "INSERT INTO copy_snapshots (destination_id, period_start, row_key, cells_json, copied_at, filled)\r\n" +
                    "VALUES (@id, @start, @key, @cells, @at, @filled)\r\n" +
                    "ON CONFLICT (destination_id, period_start, row_key)\r\n" +
                    "DO UPDATE SET cells_json = excluded.cells_json, copied_at = excluded.copied_at, filled = excluded.filled;",
                    ("@id", SqlValues.ToDb(destinationId)), ("@start", SqlValues.ToDb(weekStart)), ("@key", row.Key),
                    ("@cells", JsonSerializer.Serialize((IReadOnlyList<string>)row.Cells, DataJson.Options)),
                    ("@at", SqlValues.ToDb(at)), ("@filled", row.Filled ? 1 : 0));
                command.ExecuteNonQuery();
            }
        });
    }
}

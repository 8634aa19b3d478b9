/*
 * Keeps absences in the time_off table through the shared Database wrapper. Add and Remove each
 * run one statement inside a write transaction, while Between reads the rows back as TimeOff
 * values. Ranges are stored and returned as given, with no clamping or merging.
 */
using System.Linq;
using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>
/// Stores time off: absences with their start, end and kind.
/// </summary>
public sealed class TimeOffRepository(Database database)
{
    /// <summary>Stores an absence for the range given, as the exact edges the user named.</summary>
    public TimeOff Add(DateTimeOffset start, DateTimeOffset end, DayMarkKind kind)
    {
        // The id is made before the write so the returned TimeOff carries the same id as the
        // stored row; start is not checked against end.
        var timeOff = new TimeOff(Guid.NewGuid(), start, end, kind);

        database.Write((connection, transaction) =>
        {
            using var insert = SqlValues.Command(connection, transaction,
                "INSERT INTO time_off (id, start_at, end_at, kind) VALUES (@id, @start, @end, @kind);",
                new("@id", SqlValues.ToDb(timeOff.Id)), new("@start", SqlValues.ToDb(start)),
                new("@end", SqlValues.ToDb(end)), new("@kind", kind.ToString()));
            insert.ExecuteNonQuery();
        });

        return timeOff;
    }

    /// <summary>Removes one, silently if it was already gone.</summary>
    public void Remove(Guid id)
    {
        database.Write((connection, transaction) =>
        {
            using var delete = SqlValues.Command(connection, transaction,
                "DELETE FROM time_off WHERE id = @id;", ("@id", SqlValues.ToDb(id)));
            delete.ExecuteNonQuery();
        });
    }

    /// <summary>Every absence overlapping the range, in chronological order.</summary>
    public IReadOnlyList<TimeOff> Between(DateTimeOffset from, DateTimeOffset to)
        => database.Read(connection =>
        {
            // Both edges are strict, so an absence that only touches the range is left out: one
            // from 09:00 to 12:00 is not returned when from is 12:00.
            using var command = SqlValues.Command(connection, null,
                "SELECT id, start_at, end_at, kind FROM time_off " +
                "WHERE start_at < @to AND end_at > @from ORDER BY start_at;",
                new("@from", SqlValues.ToDb(from)), new("@to", SqlValues.ToDb(to)));

            using var reader = command.ExecuteReader();
            var rows = new List<TimeOff>();

            while (reader.Read())
            {
                // Columns are read by position, so they must follow the SELECT order of id,
                // start_at, end_at and kind.
                rows.Add(new TimeOff(
                    SqlValues.Id(reader, 0), SqlValues.Instant(reader, 1),
                    SqlValues.Instant(reader, 2), SqlValues.Enum<DayMarkKind>(reader, 3)));
            }

            return rows;
        });
}

/*
 * Records, per destination and date, the instant a date was marked done, in destination_done. Mark
 * inserts without overwriting, Clear deletes the row, and ForDates returns the set of done dates
 * for one destination in an inclusive range. The done_at instant is stored but not read back here.
 */
namespace TaskbarTimesheet.Data.Repositories;

using Microsoft.Data.Sqlite;

/// <summary>
/// Stores the dates a destination has marked as done.
/// </summary>
public sealed class DestinationDoneRepository(Database database)
{
    private readonly Database database = database;

    /// <summary>Records a date as done for the destination; an existing record is kept.</summary>
    public void Mark(Guid destinationId, DateOnly date, DateTimeOffset at) => this.database.Write((connection, transaction) =>
    {
        // ON CONFLICT DO NOTHING keeps the first done_at: marking an already-done date again at a
        // later instant leaves the earlier time in place and raises no error.
        using var command = SqlValues.Command(
            connection,
            transaction,
            "INSERT INTO destination_done (destination_id, date, done_at) VALUES (@id, @date, @at) ON CONFLICT DO NOTHING;",
            ("@id", SqlValues.ToDb(destinationId)),
            ("@date", SqlValues.ToDb(date)),
            ("@at", SqlValues.ToDb(at)));
        command.ExecuteNonQuery();
    });

    /// <summary>Clears a date's done record for the destination.</summary>
    public void Clear(Guid destinationId, DateOnly date) => this.database.Write((connection, transaction) =>
    {
        // Clearing a date that was never marked affects zero rows and is not an error.
        using var command = SqlValues.Command(
            connection,
            transaction,
            "DELETE FROM destination_done WHERE destination_id = @id AND date = @date;",
            ("@id", SqlValues.ToDb(destinationId)),
            ("@date", SqlValues.ToDb(date)));
        command.ExecuteNonQuery();
    });

    /// <summary>The destination's done dates in the range.</summary>
    public IReadOnlySet<DateOnly> ForDates(Guid destinationId, DateOnly from, DateOnly to) => this.database.Read(connection =>
    {
        using var command = SqlValues.Command(
            connection,
            null,
            "SELECT date FROM destination_done WHERE destination_id = @id AND date >= @from AND date <= @to;",
            ("@id", SqlValues.ToDb(destinationId)),
            ("@from", SqlValues.ToDb(from)),
            ("@to", SqlValues.ToDb(to)));
        using var reader = command.ExecuteReader();
        // Results go into a set, so any duplicate dates in the result would collapse to a single
        // entry.
        HashSet<DateOnly> dates = [];
        while (reader.Read())
        {
            dates.Add(SqlValues.Date(reader, 0));
        }

        return dates;
    });
}

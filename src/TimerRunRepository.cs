using System.Linq;
using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>
/// Stores timer runs: when the timer was started and when it stopped.
/// </summary>
public sealed class TimerRunRepository(Database database)
{
    /// <summary>
    /// Table is handed to SpanRows, while the SQL in this class names timer_runs directly. The two
    /// must agree.
    /// </summary>
    const string Table = "timer_runs";

    /// <summary>
    /// Starts a run at <paramref name="at"/>, closing any run still open at that instant.
    /// </summary>
    public TimerRun Start(DateTimeOffset at)
    {
        var started = new TimerRun(Guid.NewGuid(), at, null);

        database.Write((connection, transaction) =>
        {
            // Any open run is closed at the new start before the insert, so no two runs stay open
            // together and no gap is left between them.
            SpanRows.EndOpen(connection, transaction, Table, at);

            using var insert = SqlValues.Command(connection, transaction,
                "INSERT INTO timer_runs (id, start_at, end_at) VALUES (@id, @start, NULL);",
                new("@id", SqlValues.ToDb(started.Id)), new("@start", SqlValues.ToDb(at)));
            insert.ExecuteNonQuery();
        });

        return started;
    }

    /// <summary>Closes the open run, if any, at the instant the timer stopped running.</summary>
    public void StopOpen(DateTimeOffset at) => database.Write((connection, transaction)
        => SpanRows.EndOpen(connection, transaction, Table, at));

    /// <summary>The run still counting, if there is one.</summary>
    public TimerRun? Open() => Query("end_at IS NULL", DateTimeOffset.MinValue, DateTimeOffset.MaxValue).LastOrDefault();

    /// <summary>Every run overlapping the range, in chronological order.</summary>
    public IReadOnlyList<TimerRun> Between(DateTimeOffset from, DateTimeOffset to)
        => Query("start_at < @to AND (end_at IS NULL OR end_at > @from)", from, to);

    private List<TimerRun> Query(string filter, DateTimeOffset from, DateTimeOffset to)
        => database.Read(connection =>
        {
            // The filter is spliced into the SQL text, so only the fixed strings above are passed
            // in. Values go through parameters.
            using var command = SqlValues.Command(connection, null,
                "SELECT id, start_at, end_at FROM timer_runs " +
                $"WHERE {filter} ORDER BY start_at;",
                new("@from", SqlValues.ToDb(from)), new("@to", SqlValues.ToDb(to)));

            using var reader = command.ExecuteReader();
            var rows = new List<TimerRun>();

            while (reader.Read())
            {
                rows.Add(new TimerRun(
                    SqlValues.Id(reader, 0), SqlValues.Instant(reader, 1),
                    SqlValues.OptionalInstant(reader, 2)));
            }

            return rows;
        });
}

/*
 * Keeps an optional per-date remote flag in day_remote, so each date has three states: true,
 * false, or no row. Set upserts the flag as 1 or 0, Clear deletes the row, and ForDates returns
 * only the dates in the inclusive range that have a row.
 */
namespace TaskbarTimesheet.Data.Repositories;

using Microsoft.Data.Sqlite;

/// <summary>
/// Whether a day was worked remotely; clearing deletes the flag.
/// </summary>
public sealed class DayRemoteRepository(Database database)
{
    private readonly Database database = database;

    /// <summary>Sets the day's remote flag.</summary>
    public void Set(DateOnly date, bool remote) => this.database.Write((connection, transaction) =>
    {
        // The bool is written as the integer 1 or 0, and ON CONFLICT (date) relies on a unique key
        // on date, which keeps at most one row per day.
        using var upsert = SqlValues.Command(
            connection,
            transaction,
            """
            INSERT INTO day_remote (date, remote) VALUES (@date, @remote)
            ON CONFLICT (date) DO UPDATE SET remote = excluded.remote;
            """,
            ("@date", SqlValues.ToDb(date)),
            ("@remote", remote ? 1 : 0));
        upsert.ExecuteNonQuery();
    });

    /// <summary>Clears the day's remote flag.</summary>
    public void Clear(DateOnly date) => this.database.Write((connection, transaction) =>
    {
        using var delete = SqlValues.Command(
            connection,
            transaction,
            "DELETE FROM day_remote WHERE date = @date;",
            ("@date", SqlValues.ToDb(date)));
        delete.ExecuteNonQuery();
    });

    /// <summary>The remote flags of the range.</summary>
    public IReadOnlyDictionary<DateOnly, bool> ForDates(DateOnly from, DateOnly to) => this.database.Read(connection =>
    {
        using var command = SqlValues.Command(
            connection,
            null,
            "SELECT date, remote FROM day_remote WHERE date >= @from AND date <= @to;",
            ("@from", SqlValues.ToDb(from)),
            ("@to", SqlValues.ToDb(to)));
        using var reader = command.ExecuteReader();
        Dictionary<DateOnly, bool> remote = [];
        while (reader.Read())
        {
            // Any nonzero stored integer reads as true. Dates without a row are absent from the
            // dictionary rather than false, so callers must tell a missing date apart from one
            // explicitly set to false.
            remote[SqlValues.Date(reader, 0)] = reader.GetInt64(1) != 0;
        }

        return remote;
    });
}

/*
 * Persists per-destination text entries in the day_changes table, keyed by date and a marker
 * string. Set either upserts the text or, when the text is null, deletes the row. ForDates reads
 * one destination's entries for an inclusive date range into a dictionary. Both go through the
 * shared Database's Write and Read callbacks, with SqlValues building the parameterized commands
 * and converting ids and dates.
 */
namespace TaskbarTimesheet.Data.Repositories;

using Microsoft.Data.Sqlite;

/// <summary>
/// Stores the destinations' change markers applied to days, each with its text;
/// clearing a marker removes its row.
/// </summary>
public sealed class DayChangeRepository(Database database)
{
    private readonly Database database = database;

    /// <summary>
    /// Sets (adds or replaces) or clears (removes) a change marker.
    /// </summary>
    public void Set(Guid destinationId, DateOnly date, string value, string? text) => database.Write((connection, transaction) =>
    {
        // A null text means clear; an empty string is not null, so it is stored as a row with
        // empty text.
        if (text is null)
        {
            using var delete = SqlValues.Command(connection, transaction,
                """
                DELETE FROM day_changes WHERE destination_id = @id AND date = @date AND value = @value;
                """, ("@id", SqlValues.ToDb(destinationId)), ("@date", SqlValues.ToDb(date)), ("@value", value));
            delete.ExecuteNonQuery();
            // Returning here keeps the clear path from falling through to the upsert below.
            return;
        }

        // ON CONFLICT needs a unique key over (destination_id, date, value), so a second Set for
        // the same triple replaces only its text and leaves one row.
        using var upsert = SqlValues.Command(
            connection,
            transaction,
            """
            INSERT INTO day_changes (destination_id, date, value, text) VALUES (@id, @date, @value, @text)
            ON CONFLICT (destination_id, date, value) DO UPDATE SET text = excluded.text;
            """,
            ("@id", SqlValues.ToDb(destinationId)),
            ("@date", SqlValues.ToDb(date)),
            ("@value", value),
            ("@text", text));
        upsert.ExecuteNonQuery();
    });

    /// <summary>The destination's markers in the range, keyed by date and marker.</summary>
    public IReadOnlyDictionary<(DateOnly Date, string Value), string> ForDates(Guid destinationId, DateOnly from, DateOnly to) => database.Read(connection =>
    {
        using var command = SqlValues.Command(
            connection,
            null,
            "SELECT date, value, text FROM day_changes WHERE destination_id = @id AND date >= @from AND date <= @to;",
            ("@id", SqlValues.ToDb(destinationId)),
            ("@from", SqlValues.ToDb(from)),
            ("@to", SqlValues.ToDb(to)));
        using var reader = command.ExecuteReader();
        var changes = new Dictionary<(DateOnly, string), string>();
        while (reader.Read())
        {
            // This uses indexer assignment rather than Add, so a repeated key would overwrite the
            // earlier entry instead of throwing.
            changes[(SqlValues.Date(reader, 0), reader.GetString(1))] = reader.GetString(2);
        }

        return changes;
    });
}

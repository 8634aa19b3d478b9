namespace TaskbarTimesheet.Data.Repositories;

using Microsoft.Data.Sqlite;

/// <summary>
/// Stores day values, one per date and value id; clearing a value deletes its row.
/// </summary>
public sealed class DayValueRepository(Database database)
{
    private readonly Database database = database;

    /// <summary>
    /// Sets (adds or replaces) or clears (removes) a day's value.
    /// </summary>
    public void Set(DateOnly date, Guid valueId, string? value) => this.database.Write((connection, transaction) =>
    {
        // A null value deletes the row, whereas an empty string is stored as a real value.
        if (value is null)
        {
            using var delete = SqlValues.Command(
                connection,
                transaction,
                "DELETE FROM day_values WHERE date = @date AND value_id = @id;",
                ("@date", SqlValues.ToDb(date)), ("@id", SqlValues.ToDb(valueId)));
            delete.ExecuteNonQuery();
            return;
        }

        // The conflict target must match the unique key on date and value id so a second write
        // replaces the value.
        using var upsert = SqlValues.Command(
            connection,
            transaction,
            """
            INSERT INTO day_values (date, value_id, value) VALUES (@date, @id, @value)
            ON CONFLICT (date, value_id) DO UPDATE SET value = excluded.value;
            """,
            ("@date", SqlValues.ToDb(date)), ("@id", SqlValues.ToDb(valueId)), ("@value", value));
        upsert.ExecuteNonQuery();
    });

    /// <summary>The values of the range, keyed by date and value id.</summary>
    public IReadOnlyDictionary<(DateOnly Date, Guid ValueId), string> ForDates(DateOnly from, DateOnly to) => this.database.Read(connection =>
    {
        using var command = SqlValues.Command(
            connection,
            null,
            "SELECT date, value_id, value FROM day_values WHERE date >= @from AND date <= @to;",
            ("@from", SqlValues.ToDb(from)),
            ("@to", SqlValues.ToDb(to)));
        using var reader = command.ExecuteReader();
        var values = new Dictionary<(DateOnly, Guid), string>();
        while (reader.Read())
        {
            // Value ids are stored as text and parsed here; a row that is not a valid Guid makes
            // Guid.Parse throw and fails the whole read.
            values[(SqlValues.Date(reader, 0), Guid.Parse(reader.GetString(1)))] = reader.GetString(2);
        }

        return values;
    });
}

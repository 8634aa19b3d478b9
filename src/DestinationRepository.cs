namespace TaskbarTimesheet.Data.Repositories;

using Microsoft.Data.Sqlite;

using System.Text.Json;

using TaskbarTimesheet.Core.Model;

/// <summary>
/// Stores delivery destinations as JSON, ordered. A destination found corrupt is
/// skipped on read.
/// </summary>
public sealed class DestinationRepository(Database database)
{
    private readonly Database database = database;

    /// <summary>All destinations in their configured order; corrupt rows are skipped.</summary>
    public IReadOnlyList<Destination> All() => this.database.Read(connection =>
    {
        // id breaks ties in position, so rows sharing a position still come back in a stable
        // order.
        using var command = SqlValues.Command(
            connection,
            null,
            "SELECT json FROM destinations ORDER BY position, id;");
        using var reader = command.ExecuteReader();
        List<Destination> destinations = [];
        while (reader.Read())
        {
            // A corrupt row is dropped silently, so the list can be shorter than the table.
            if (Read(reader.GetString(0)) is { } destination)
            {
                destinations.Add(destination);
            }
        }

        return destinations;
    });

    /// <summary>Parses one row; null when the stored JSON is corrupt.</summary>
    private static Destination? Read(string json)
    {
        try
        {
            // Only JsonException is caught; JSON of the literal null also yields null and is
            // skipped the same way.
            return JsonSerializer.Deserialize<Destination>(json, DataJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Inserts or updates one; new rows are appended last.</summary>
    public void Save(Destination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);
        string json = JsonSerializer.Serialize(destination, DataJson.Options);
        this.database.Write((connection, transaction) =>
        {
            using var command = SqlValues.Command(
                connection,
                transaction,
                """
                INSERT INTO destinations (id, position, json)
                VALUES (@id, (SELECT COALESCE(MAX(position), -1) + 1 FROM destinations), @json)
                ON CONFLICT (id) DO UPDATE SET json = excluded.json;
                """,
                ("@id", SqlValues.ToDb(destination.Id)),
                ("@json", json));
            command.ExecuteNonQuery();
        });
    }

    /// <summary>Deletes one; unknown ids are no-ops.</summary>
    public void Delete(Guid id) => this.database.Write((connection, transaction) =>
    {
        using var command = SqlValues.Command(
            connection,
            transaction,
            "DELETE FROM destinations WHERE id = @id;",
            ("@id", SqlValues.ToDb(id)));
        command.ExecuteNonQuery();
    });

    /// <summary>Sets the order from the full list of ids, first first.</summary>
    public void Reorder(IReadOnlyList<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // All updates run in one write, so the reorder applies as a whole.
        this.database.Write((connection, transaction) =>
        {
            // Each id gets its index as position; ids not in the table are ignored, and rows left
            // out of the list keep their old position and may tie with new ones.
            for (int position = 0; position < ids.Count; position++)
            {
                using var command = SqlValues.Command(
                    connection,
                    transaction,
                    "UPDATE destinations SET position = @position WHERE id = @id;",
                    ("@position", position),
                    ("@id", SqlValues.ToDb(ids[position])));
                command.ExecuteNonQuery();
            }
        });
    }
}

/*
 * Keeps the application settings as one JSON document in the settings row with id 1. Load
 * deserializes that row, or yields null when nothing is stored, and Save serializes with the same
 * DataJson.Options and upserts the row.
 */
using System.Text.Json;
using TaskbarTimesheet.Core.Model;
using Microsoft.Data.Sqlite;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>The single settings document.</summary>
public sealed class SettingsStore
{
    private readonly Database database;

    public SettingsStore(Database database)
    {
        this.database = database;
    }

    public TrackingSettings? Load()
    {
        return database.Read(connection =>
        {
            using var command =
                SqlValues.Command(connection, null, "SELECT json FROM settings WHERE id = 1;");
            // This returns null when there is no row with id 1 or its json column is not text.
            return command.ExecuteScalar() is string json
                ? JsonSerializer.Deserialize<TrackingSettings>(json, DataJson.Options)
                : null;
        });
    }

    public void Save(TrackingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Serializing before the write means a serialization error throws before anything is
        // stored.
        var json = JsonSerializer.Serialize(settings, DataJson.Options);
        // The write runs inside the scope returned by Database.Allow(), which is disposed once
        // Write returns.
        using (Database.Allow())
        {
            database.Write((connection, transaction) =>
            {
                // Upserting on the fixed id 1 keeps a single settings row, and each save replaces
                // its JSON.
                using var command = SqlValues.Command(
                    connection,
                    transaction,
                    "INSERT INTO settings (id, json) VALUES (1, @json) " +
                    "ON CONFLICT (id) DO UPDATE SET json = excluded.json;",
                    ("@json", json));
                command.ExecuteNonQuery();
            });
        }
    }
}

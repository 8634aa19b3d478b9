namespace TaskbarTimesheet.Data.Repositories;

using Microsoft.Data.Sqlite;

/// <summary>The cross-process liveness record kept in the database.</summary>
public sealed class HeartbeatStore(Database database)
{
    private readonly Database database = database;

    /// <summary>Records a beat by the given run, replacing the previous one.</summary>
    public void Beat(Guid runId, DateTimeOffset at) => this.database.Write((connection, transaction) =>
    {
        // The fixed id 1 keeps a single row, so each beat overwrites the run and instant of the
        // last.
        using var command = SqlValues.Command(
            connection,
            transaction,
            """
            INSERT INTO heartbeat (id, run_id, last_alive) VALUES (1, @run, @at)
            ON CONFLICT (id) DO UPDATE SET run_id = excluded.run_id, last_alive = excluded.last_alive;
            """,
            ("@run", SqlValues.ToDb(runId)),
            ("@at", SqlValues.ToDb(at)));
        command.ExecuteNonQuery();
    });

    /// <summary>The last beat, if any has ever been recorded.</summary>
    public Heartbeat? Last() => this.database.Read(connection =>
    {
        using var command = SqlValues.Command(
            connection,
            null,
            "SELECT run_id, last_alive FROM heartbeat WHERE id = 1;");
        using var reader = command.ExecuteReader();
        // Null only before any beat was written; the instant says when the run was last alive, and
        // any staleness check is left to the caller.
        return reader.Read() ? new Heartbeat(SqlValues.Id(reader, 0), SqlValues.Instant(reader, 1)) : null;
    });
}

/// <summary>A recorded run liveness: the run and the instant it was last alive.</summary>
public sealed record Heartbeat(Guid RunId, DateTimeOffset LastAlive);

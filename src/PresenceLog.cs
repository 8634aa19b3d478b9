namespace TaskbarTimesheet.Data.Repositories {
  using Microsoft.Data.Sqlite;
  using TaskbarTimesheet.Core.Model;

  /// <summary>
  /// Append-only log of presence events; pc overrides the identity written on rows that carry none.
  /// </summary>
  public sealed class PresenceLog(Database database, string? pc = null) {
    /// <summary>
    /// Identity stored on all presence rows written by this install. Boot events come from
    /// remote installs too, so the default is the device PC name, never a fixed token.
    /// </summary>
    public string Pc { get; } = pc ?? Environment.MachineName;

    public void Append(PresenceEvent presenceEvent) {
      ArgumentNullException.ThrowIfNull(presenceEvent);

      database.Write(
        (connection, transaction) => {
          using var command = SqlValues.Command(
            connection,
            transaction,
            "INSERT INTO presence_events (at, kind, recovered, pc) VALUES (@at, @kind, @recovered, @pc);",
            ("@at", SqlValues.ToDb(presenceEvent.At)),
            ("@kind", presenceEvent.Kind.ToString()),
            ("@recovered", presenceEvent.Recovered),
            ("@pc", presenceEvent.Pc ?? Pc));

          command.ExecuteNonQuery();
        });
    }

    public IReadOnlyList<PresenceEvent> Between(DateTimeOffset from, DateTimeOffset to) {
      return database.Read(connection => {
        // Half-open range [from, to); id breaks ties between events with the same instant so
        // insertion order is kept.
        using var command = SqlValues.Command(
          connection,
          null,
          "SELECT at, kind, recovered, pc FROM presence_events WHERE at >= @from AND at < @to ORDER BY at, id;",
          ("@from", SqlValues.ToDb(from)),
          ("@to", SqlValues.ToDb(to)));

        using var reader = command.ExecuteReader();
        var result = new List<PresenceEvent>();

        while (reader.Read()) {
          result.Add(new PresenceEvent(
            SqlValues.Instant(reader, 0),
            SqlValues.Enum<PresenceKind>(reader, 1),
            reader.GetBoolean(2)) {
              Pc = reader.IsDBNull(3) ? null : reader.GetString(3)
            });
        }

        return result;
      });
    }

    /// <summary>
    /// Most recent event authored by this install. The cutoff column belongs to one PC's logout,
    /// so a remote install's later boot event must never shadow ours.
    /// </summary>
    public PresenceEvent? Latest() {
      return database.Read(connection => {
        using var command = SqlValues.Command(
          connection,
          null,
          "SELECT at, kind, recovered, pc FROM presence_events WHERE pc IS NULL OR pc = @pc ORDER BY at DESC, id DESC LIMIT 1;",
          ("@pc", Pc));

        using var reader = command.ExecuteReader();
        return reader.Read()
          ? new PresenceEvent(
            SqlValues.Instant(reader, 0),
            SqlValues.Enum<PresenceKind>(reader, 1),
            reader.GetBoolean(2)) { Pc = reader.IsDBNull(3) ? null : reader.GetString(3) }
          : null;
      });
    }
  }
}

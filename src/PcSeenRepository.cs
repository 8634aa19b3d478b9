namespace TaskbarTimesheet.Data.Repositories {
  using Microsoft.Data.Sqlite;

  /// <summary>Mirrors read from remote taskbar installs: latest timer activity plus latest desktop activity.</summary>
  public sealed class PcSeenRepository(Database database) {
    /// <summary>
    /// Rows only move forward in time: at keeps the larger of the stored and new value, and
    /// last_input is replaced only when the new at is not older and brings an input, so a late,
    /// stale report cannot roll a PC back and a report without input keeps the stored one.
    /// </summary>
    public void Note(string pc, DateTimeOffset at, DateTimeOffset? lastInput = null) {
      ArgumentException.ThrowIfNullOrWhiteSpace(pc);

      database.Write((connection, transaction) => {
        using var command = SqlValues.Command(
          connection,
          transaction,
          "INSERT INTO pc_seen (pc, at, last_input) VALUES (@pc, @at, @input) " +
          "ON CONFLICT (pc) DO UPDATE SET last_input = CASE WHEN excluded.at >= at THEN COALESCE(excluded.last_input, last_input) ELSE last_input END, at = MAX(at, excluded.at);",
          ("@pc", pc),
          ("@at", SqlValues.ToDb(at)),
          ("@input", lastInput is { } input ? SqlValues.ToDb(input) : DBNull.Value));
        command.ExecuteNonQuery();
      });
    }

    /// <summary>
    /// PCs that never reported input are left out rather than mapped to a default time.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset> Inputs() {
      return database.Read(connection => {
        using var command = SqlValues.Command(
          connection,
          null,
          "SELECT pc, last_input FROM pc_seen WHERE last_input IS NOT NULL;");
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        while (reader.Read()) {
          result[reader.GetString(0)] = SqlValues.Instant(reader, 1);
        }

        return result;
      });
    }

    /// <summary>
    /// Keys compare ordinally, so PC names that differ only in case are separate entries.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset> All() {
      return database.Read(connection => {
        using var command = SqlValues.Command(connection, null, "SELECT pc, at FROM pc_seen;");
        using var reader = command.ExecuteReader();
        var result = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);

        while (reader.Read()) {
          result[reader.GetString(0)] = SqlValues.Instant(reader, 1);
        }

        return result;
      });
    }
  }
}

using Microsoft.Data.Sqlite;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>Span rows share one open-ended convention: an open span is ended at the given
/// moment, never before its own start; the table named here is the only thing its writers
/// differ by.</summary>
internal static class SpanRows
{
    /// <summary>
    /// Same half-open overlap test as SegmentRepository.Between: touching at an endpoint does not
    /// overlap.
    /// </summary>
    public const string Overlapping = "start_at < @to AND (end_at IS NULL OR end_at > @from)";

    public static void EndOpen(SqliteConnection connection, SqliteTransaction? transaction, string table, DateTimeOffset at)
    {
        using var command = SqlValues.Command(
            connection,
            transaction,
            "UPDATE " + table + " SET end_at = MAX(start_at, @at) WHERE end_at IS NULL;",
            ("@at", SqlValues.ToDb(at)));
        command.ExecuteNonQuery();
    }
}

using System.Globalization;
using Microsoft.Data.Sqlite;

namespace TaskbarTimesheet.Data;

/// <summary>
/// How values are stored: ids as text, dates as "yyyy-MM-dd", instants as fixed-width UTC text, so that text order is
/// time order; and the readers that turn them back.
/// </summary>
internal static class SqlValues
{
    private const string InstantFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>A command on the connection, in the transaction, with its parameters bound; a null value binds DBNull.</summary>
    public static SqliteCommand Command(
        SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    public static string ToDb(Guid id) => id.ToString();

    public static object ToDb(Guid? id) => id is { } value ? ToDb(value) : DBNull.Value;

    public static string ToDb(DateOnly date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

    public static string ToDb(DateTimeOffset at) => at.UtcDateTime.ToString(InstantFormat, CultureInfo.InvariantCulture);

    public static object ToDb(DateTimeOffset? at) => at is { } value ? ToDb(value) : DBNull.Value;

    public static object ToDb(string? text) => text ?? (object)DBNull.Value;

    public static Guid Id(SqliteDataReader reader, int column) => Guid.Parse(reader.GetString(column));

    public static Guid? OptionalId(SqliteDataReader reader, int column) => reader.IsDBNull(column) ? null : Id(reader, column);

    public static DateOnly Date(SqliteDataReader reader, int column)
        => DateOnly.ParseExact(reader.GetString(column), DateFormat, CultureInfo.InvariantCulture);

    public static DateTimeOffset Instant(SqliteDataReader reader, int column)
        => DateTimeOffset.ParseExact(reader.GetString(column), InstantFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    public static DateTimeOffset? OptionalInstant(SqliteDataReader reader, int column)
        => reader.IsDBNull(column) ? null : Instant(reader, column);

    public static string? OptionalText(SqliteDataReader reader, int column) => reader.IsDBNull(column) ? null : reader.GetString(column);

    /// <summary>An enum stored by name, as ToString() wrote it.</summary>
    public static T Enum<T>(SqliteDataReader reader, int column)
        where T : struct, System.Enum
        => System.Enum.Parse<T>(reader.GetString(column));
}

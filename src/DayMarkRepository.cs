/*
 * Keeps timestamped day marks of a DayMarkKind in the day_marks table, one row per Guid id. Add
 * creates the DayMark before writing, so the caller gets the same id that was stored. Restore
 * writes an existing mark back under its own id, Delete removes one mark by id, and Remove clears
 * every mark of a kind on a date. ForDates reads an inclusive date range back, ordered by instant.
 * Kinds are stored by their enum name, and ForDates parses them back through SqlValues.Enum.
 */
namespace TaskbarTimesheet.Data.Repositories;

using Microsoft.Data.Sqlite;

using TaskbarTimesheet.Core.Model;

/// <summary>
/// Stores day markers: instants within a day of a given kind.
/// </summary>
public sealed class DayMarkRepository(Database database)
{
    private readonly Database database = database;

    /// <summary>Adds a marker of the given kind at the instant; returns it.</summary>
    public DayMark Add(DateOnly date, DateTimeOffset at, DayMarkKind kind)
    {
        // The id is generated before the write, so the returned mark matches the stored row; if
        // Write throws, the exception propagates and no mark is returned.
        DayMark mark = new(Guid.NewGuid(), date, at, kind);
        this.database.Write((connection, transaction) =>
        {
            using var command = SqlValues.Command(
                connection,
                transaction,
                "INSERT INTO day_marks (id, date, at, kind) VALUES (@id, @date, @at, @kind);",
                ("@id", SqlValues.ToDb(mark.Id)),
                ("@date", SqlValues.ToDb(date)),
                ("@at", SqlValues.ToDb(at)),
                ("@kind", kind.ToString()));
            command.ExecuteNonQuery();
        });
        return mark;
    }

    /// <summary>Inserts a marker under its own id, replacing any with that id.</summary>
    public void Restore(DayMark mark)
    {
        ArgumentNullException.ThrowIfNull(mark);
        this.database.Write((connection, transaction) =>
        {
            // INSERT OR REPLACE removes any row with a conflicting key and inserts afresh, so
            // restoring a mark that already exists overwrites its date, instant and kind.
            using var command = SqlValues.Command(
                connection,
                transaction,
                "INSERT OR REPLACE INTO day_marks (id, date, at, kind) VALUES (@id, @date, @at, @kind);",
                ("@id", SqlValues.ToDb(mark.Id)),
                ("@date", SqlValues.ToDb(mark.Date)),
                ("@at", SqlValues.ToDb(mark.At)),
                ("@kind", mark.Kind.ToString()));
            command.ExecuteNonQuery();
        });
    }

    /// <summary>Removes the marker with the id; unknown ids are no-ops.</summary>
    public void Delete(Guid id) => this.database.Write((connection, transaction) =>
    {
        using var command = SqlValues.Command(
            connection,
            transaction,
            "DELETE FROM day_marks WHERE id = @id;",
            ("@id", SqlValues.ToDb(id)));
        command.ExecuteNonQuery();
    });

    /// <summary>Removes all markers of the date and kind.</summary>
    public void Remove(DateOnly date, DayMarkKind kind) => this.database.Write((connection, transaction) =>
    {
        // This deletes every matching row, whether zero or many.
        using var command = SqlValues.Command(
            connection,
            transaction,
            "DELETE FROM day_marks WHERE date = @date AND kind = @kind;",
            ("@date", SqlValues.ToDb(date)),
            ("@kind", kind.ToString()));
        command.ExecuteNonQuery();
    });

    /// <summary>The markers of the range, oldest first.</summary>
    public IReadOnlyList<DayMark> ForDates(DateOnly from, DateOnly to) => this.database.Read(connection =>
    {
        // Rows are filtered by date but ordered by the stored at value, so marks come back in one
        // sequence across the whole range rather than grouped per date.
        using var command = SqlValues.Command(
            connection,
            null,
            "SELECT id, date, at, kind FROM day_marks WHERE date >= @from AND date <= @to ORDER BY at;",
            ("@from", SqlValues.ToDb(from)),
            ("@to", SqlValues.ToDb(to)));
        using var reader = command.ExecuteReader();
        List<DayMark> marks = [];
        while (reader.Read())
        {
            marks.Add(new DayMark(
                SqlValues.Id(reader, 0),
                SqlValues.Date(reader, 1),
                SqlValues.Instant(reader, 2),
                SqlValues.Enum<DayMarkKind>(reader, 3)));
        }

        return marks;
    });
}

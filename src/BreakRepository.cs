/*
 * Stores break periods in the breaks table, where a NULL end_at marks a break that is still open.
 * Start calls SpanRows.EndOpen at the new start time and then inserts the new open row, both in
 * the same write. Open and Between share one Query helper, which appends a where clause and always
 * binds @from and @to. TakeOut reads the overlapping closed breaks first, then in one write
 * deletes each of them and reinserts the parts that fall outside the removed range.
 */
using Microsoft.Data.Sqlite;

using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>Free-floating breaks, mutually exclusive at every instant.</summary>
public sealed class BreakRepository
{
    private readonly Database database;
    /// <summary>
    /// This is handed to SpanRows. The SQL in this class names breaks directly, so the two must
    /// agree.
    /// </summary>
    private const string Table = "breaks";

    public BreakRepository(Database database)
    {
        this.database = database;
    }

    public BreakPeriod Start(DateTimeOffset at, Guid? regularBreakId = null)
    {
        // The returned period is built before the write, with a fresh id and no end.
        var started = new BreakPeriod(Guid.NewGuid(), at, null, regularBreakId);
        database.Write((connection, transaction) =>
        {
            SpanRows.EndOpen(connection, transaction, Table, at);
            using var command = SqlValues.Command(connection, transaction,
                "INSERT INTO breaks (id, start_at, end_at, regular_break_id) VALUES (@id, @start, NULL, @regular);",
                ("@id", SqlValues.ToDb(started.Id)), ("@start", SqlValues.ToDb(at)), ("@regular", SqlValues.ToDb(regularBreakId)));
            command.ExecuteNonQuery();
        });
        return started;
    }

    public void EndOpen(DateTimeOffset at) => database.Write((connection, transaction) =>
        SpanRows.EndOpen(connection, transaction, Table, at));

    public BreakPeriod? Open()
        => Query("end_at IS NULL", DateTimeOffset.MinValue, DateTimeOffset.MaxValue).LastOrDefault();

    public IReadOnlyList<BreakPeriod> Between(DateTimeOffset from, DateTimeOffset to)
        => Query("start_at < @to AND (end_at IS NULL OR end_at > @from)", from, to);

    /// <summary>Removes a stretch of time from the breaks it overlaps, splitting any it cuts through.</summary>
    public void TakeOut(DateTimeOffset from, DateTimeOffset to)
    {
        // Open breaks are filtered out and never cut. The read runs in its own Read call, before
        // the Write.
        var overlapping = Between(from, to).Where(b => b.End is { } end && b.Start < to && end > from).ToList();
        database.Write((connection, transaction) =>
        {
            foreach (var cut in overlapping)
            {
                var end = cut.End!.Value;
                using (var remove = SqlValues.Command(connection, transaction, "DELETE FROM breaks WHERE id = @id;", ("@id", SqlValues.ToDb(cut.Id))))
                {
                    remove.ExecuteNonQuery();
                }
                // Example: break 10:00–11:00 with 10:20–10:40 removed becomes 10:00–10:20 and
                // 10:40–11:00, each with a new id and the same regular_break_id. Removing
                // 09:00–10:30 keeps only 10:30–11:00. Removing a range that covers the whole break
                // leaves both pieces empty, so the break is just deleted.
                foreach (var (start, stop) in new[] { (cut.Start, from), (to, end) }.Where(p => p.Item2 > p.Item1 && p.Item1 >= cut.Start && p.Item2 <= end))
                {
                    using var add = SqlValues.Command(connection, transaction,
                        "INSERT INTO breaks (id, start_at, end_at, regular_break_id) VALUES (@id, @start, @end, @regular);",
                        ("@id", SqlValues.ToDb(Guid.NewGuid())), ("@start", SqlValues.ToDb(start)), ("@end", SqlValues.ToDb(stop)),
                        ("@regular", SqlValues.ToDb(cut.RegularBreakId)));
                    add.ExecuteNonQuery();
                }
            }
        });
    }

    /// <summary>
    /// The where text is concatenated into the SQL; only the fixed clauses from Open and Between
    /// reach it.
    /// </summary>
    private List<BreakPeriod> Query(string where, DateTimeOffset from, DateTimeOffset to) => database.Read(connection =>
    {
        using var command = SqlValues.Command(connection, null,
            "SELECT id, start_at, end_at, regular_break_id FROM breaks WHERE " + where + " ORDER BY start_at;",
            ("@from", SqlValues.ToDb(from)), ("@to", SqlValues.ToDb(to)));
        using var reader = command.ExecuteReader();
        var list = new List<BreakPeriod>();
        while (reader.Read()) list.Add(new BreakPeriod(SqlValues.Id(reader, 0), SqlValues.Instant(reader, 1), SqlValues.OptionalInstant(reader, 2), SqlValues.OptionalId(reader, 3)));
        return list;
    });
}

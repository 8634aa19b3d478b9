/*
 * Reads and writes project billing settings, tag rates, billed days and invoices through the
 * shared Database. Queries go through Read, and changes go through Write, which supplies a
 * transaction. Most setters upsert with ON CONFLICT, so saving the same key twice replaces the row
 * instead of adding one; a null tag rate deletes its row. MarkBilled links days to an invoice
 * number. Void later releases those days by that number and records the number as voided, and
 * Invoices joins voids and file paths back onto each invoice. NextInvoiceNumber reads every stored
 * number to pick the next one.
 */
using System.Text.Json;

using Microsoft.Data.Sqlite;

using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>Rates, tag rates, and the billed-day register with its invoices.</summary>
public sealed class BillingRepository
{
    private readonly Database database;

    public BillingRepository(Database database)
    {
        this.database = database;
    }

    /// <summary>
    /// Any nonzero billable value counts as true. A NULL rate comes back as null rather than zero,
    /// so a project with no rate stays distinct from one billed at 0.
    /// </summary>
    public IReadOnlyList<ProjectBilling> Projects() => database.Read(connection =>
    {
        using var command = SqlValues.Command(connection, null, "SELECT project_id, billable, rate FROM project_billing;");
        using var reader = command.ExecuteReader();
        var list = new List<ProjectBilling>();
        while (reader.Read())
        {
            // Rates are stored as REAL and cast back to decimal, so a rate's round trip passes
            // through double precision.
            list.Add(new ProjectBilling(SqlValues.Id(reader, 0), reader.GetInt64(1) != 0,
                reader.IsDBNull(2) ? null : (decimal)reader.GetDouble(2)));
        }
        return list;
    });

    public void SetProject(ProjectBilling billing)
    {
        ArgumentNullException.ThrowIfNull(billing);
        // The upsert is keyed on project_id. Boxing the rate as double? turns a null Rate into
        // DBNull.Value, so the column holds SQL NULL, which Projects reads back as null.
        database.Write((connection, transaction) =>
        {
            using var command = SqlValues.Command(connection, transaction,
                "INSERT INTO project_billing (project_id, billable, rate) VALUES (@id, @billable, @rate) ON CONFLICT (project_id) DO UPDATE SET billable = excluded.billable, rate = excluded.rate;",
                ("@id", SqlValues.ToDb(billing.ProjectId)),
                ("@billable", billing.Billable ? 1 : 0),
                ("@rate", (object?)(double?)billing.Rate ?? DBNull.Value));
            command.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// The rate column is read without a null check. SetTagRate never stores a null rate; it
    /// deletes the row instead.
    /// </summary>
    public IReadOnlyList<TagRate> TagRates() => database.Read(connection =>
    {
        using var command = SqlValues.Command(connection, null, "SELECT key, value, rate FROM tag_rates;");
        using var reader = command.ExecuteReader();
        var list = new List<TagRate>();
        while (reader.Read())
        {
            list.Add(new TagRate(new TagRef(reader.GetString(0), reader.GetString(1)), (decimal)reader.GetDouble(2)));
        }
        return list;
    });

    public void SetTagRate(TagRef tag, decimal? rate) => database.Write((connection, transaction) =>
    {
        // A value upserts on (key, value); null deletes, so "no rate" means no row. For example,
        // SetTagRate(tag, 80m) followed by SetTagRate(tag, null) leaves no row for that tag.
        using var command = rate is { } value
            ? SqlValues.Command(connection, transaction,
                "INSERT INTO tag_rates (key, value, rate) VALUES (@key, @value, @rate) ON CONFLICT (key, value) DO UPDATE SET rate = excluded.rate;",
                ("@key", tag.Key), ("@value", tag.Value), ("@rate", (double)value))
            : SqlValues.Command(connection, transaction, "DELETE FROM tag_rates WHERE key = @key AND value = @value;",
                ("@key", tag.Key), ("@value", tag.Value));
        command.ExecuteNonQuery();
    });

    public IReadOnlyList<BilledDay> Billed(DateOnly from, DateOnly to) => database.Read(connection =>
    {
        // Both bounds are inclusive, so from equal to to returns that single day's rows.
        using var command = SqlValues.Command(connection, null,
            "SELECT date, project_id, invoice FROM billed_days WHERE date >= @from AND date <= @to;",
            ("@from", SqlValues.ToDb(from)), ("@to", SqlValues.ToDb(to)));
        using var reader = command.ExecuteReader();
        var list = new List<BilledDay>();
        while (reader.Read()) list.Add(new BilledDay(SqlValues.Date(reader, 0), SqlValues.Id(reader, 1), reader.GetString(2)));
        return list;
    });

    /// <summary>Marks days as billed and, when given one, records the invoice itself.</summary>
    public void MarkBilled(IEnumerable<BilledDay> days, Invoice? invoice = null)
    {
        ArgumentNullException.ThrowIfNull(days);
        // The day upserts and the optional invoice upsert run inside one Write call and share its
        // transaction. The days sequence is enumerated inside that callback.
        database.Write((connection, transaction) =>
        {
            foreach (var day in days)
            {
                // Keyed on (date, project_id). Marking a day that is already billed replaces its
                // invoice number instead of adding a second row.
                using var command = SqlValues.Command(connection, transaction,
                    "INSERT INTO billed_days (date, project_id, invoice) VALUES (@date, @project, @invoice) ON CONFLICT (date, project_id) DO UPDATE SET invoice = excluded.invoice;",
                    ("@date", SqlValues.ToDb(day.Date)), ("@project", SqlValues.ToDb(day.ProjectId)), ("@invoice", day.Invoice));
                command.ExecuteNonQuery();
            }
            // Upserting by number overwrites customer, range, total and made_at, so recording an
            // existing number again replaces the earlier details.
            if (invoice is not null)
            {
                using var command = SqlValues.Command(connection, transaction,
                    "INSERT INTO invoices (number, customer, from_date, to_date, total, made_at) VALUES (@number, @customer, @from, @to, @total, @at) ON CONFLICT (number) DO UPDATE SET customer = excluded.customer, from_date = excluded.from_date, to_date = excluded.to_date, total = excluded.total, made_at = excluded.made_at;",
                    ("@number", invoice.Number), ("@customer", invoice.Customer), ("@from", SqlValues.ToDb(invoice.From)),
                    ("@to", SqlValues.ToDb(invoice.To)), ("@total", (double)invoice.Total), ("@at", SqlValues.ToDb(invoice.MadeAt)));
                command.ExecuteNonQuery();
            }
        });
    }

    /// <summary>
    /// Deletes by (date, project) pair; a pair with no row deletes nothing. Invoice rows are left
    /// untouched.
    /// </summary>
    public void Unbill(IEnumerable<(DateOnly Date, Guid ProjectId)> days)
    {
        ArgumentNullException.ThrowIfNull(days);
        database.Write((connection, transaction) =>
        {
            foreach (var (date, project) in days)
            {
                using var command = SqlValues.Command(connection, transaction,
                    "DELETE FROM billed_days WHERE date = @date AND project_id = @project;",
                    ("@date", SqlValues.ToDb(date)), ("@project", SqlValues.ToDb(project)));
                command.ExecuteNonQuery();
            }
        });
    }

    public IReadOnlyList<InvoiceRecord> Invoices() => database.Read(connection =>
    {
        // Both joined tables are upserted on number, so each invoice yields one row. The void test
        // yields 0 or 1, and the file path is NULL when no file was recorded. The newest made_at
        // comes first.
        using var command = SqlValues.Command(connection, null,
            "SELECT i.number, i.customer, i.from_date, i.to_date, i.total, i.made_at, v.number IS NOT NULL, f.path " +
            "FROM invoices i LEFT JOIN invoice_voids v ON v.number = i.number LEFT JOIN invoice_files f ON f.number = i.number ORDER BY i.made_at DESC;");
        using var reader = command.ExecuteReader();
        var list = new List<InvoiceRecord>();
        while (reader.Read())
        {
            var invoice = new Invoice(reader.GetString(0), reader.GetString(1), SqlValues.Date(reader, 2),
                SqlValues.Date(reader, 3), (decimal)reader.GetDouble(4), SqlValues.Instant(reader, 5));
            list.Add(new InvoiceRecord(invoice, reader.GetInt64(6) != 0, reader.IsDBNull(7) ? null : reader.GetString(7)));
        }
        return list;
    });

    /// <summary>
    /// Keeps one path per invoice number; a later call replaces the earlier path.
    /// </summary>
    public void SetInvoiceFile(string number, string path) => database.Write((connection, transaction) =>
    {
        using var command = SqlValues.Command(connection, transaction,
            "INSERT INTO invoice_files (number, path) VALUES (@number, @path) ON CONFLICT (number) DO UPDATE SET path = excluded.path;",
            ("@number", number), ("@path", path));
        command.ExecuteNonQuery();
    });

    /// <summary>
    /// Marks the invoice void: its days go back to unbilled and the number enters the voided set
    /// so it stays known — deleting the row would just mean reusing it.
    /// </summary>
    public void Void(string number, DateTimeOffset at) => database.Write((connection, transaction) =>
    {
        // Days are released by matching the stored invoice column, so only days billed under this
        // exact number become unbilled. The invoices row stays and keeps counting for
        // NextInvoiceNumber.
        using (var release = SqlValues.Command(connection, transaction, "DELETE FROM billed_days WHERE invoice = @number;", ("@number", number)))
        {
            release.ExecuteNonQuery();
        }
        // DO NOTHING keeps the first voided_at when the same number is voided twice.
        using var command = SqlValues.Command(connection, transaction,
            "INSERT INTO invoice_voids (number, voided_at) VALUES (@number, @at) ON CONFLICT (number) DO NOTHING;",
            ("@number", number), ("@at", SqlValues.ToDb(at)));
        command.ExecuteNonQuery();
    });

    /// <summary>The next number for the sequence: one past the highest numeric suffix used with this prefix, or the start.</summary>
    public string NextInvoiceNumber(string? prefix, int start)
    {
        // A null prefix becomes empty, so every stored number matches the prefix test.
        prefix ??= string.Empty;
        var used = database.Read(connection =>
        {
            using var command = SqlValues.Command(connection, null, "SELECT number FROM invoices;");
            using var reader = command.ExecuteReader();
            var numbers = new List<string>();
            while (reader.Read()) numbers.Add(reader.GetString(0));
            return numbers;
        });
        // The prefix test ignores case, and parsing uses NumberStyles.None, so a sign, space,
        // letter or overflowing suffix counts as 0. Example with prefix "INV": "INV0007" gives 7,
        // "inv0012" gives 12, "INV-3" gives 0, and "X5" is skipped. The highest is 12.
        var highest = used.Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(n => int.TryParse(n[prefix.Length..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0)
            .DefaultIfEmpty(0).Max();
        // The result is max(highest + 1, max(start, 1)), padded to at least four digits. Highest
        // 12 with start 1 gives "INV0013". No matches with start 0 gives "INV0001", and start 500
        // gives "INV0500". Numbers past 9999 simply grow longer.
        return prefix + Math.Max(highest + 1, Math.Max(start, 1)).ToString("0000", System.Globalization.CultureInfo.InvariantCulture);
    }
}

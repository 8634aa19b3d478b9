/*
 * Keeps a connection string for one SQLite file and, on construction, runs the schema and the
 * journal triggers in a single write, so a new file is ready before any repository touches it.
 * Read and Write each open their own connection from that string and dispose it when the delegate
 * returns, so no connection is shared between calls. The triggers copy changes to the shared
 * tables into sync_journal unless sync_state row 1 has importing set. That flag is how rows
 * written during an import stay out of the journal.
 */
using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Data.Sync;

namespace TaskbarTimesheet.Data;

/// <summary>The one SQLite file the repositories read and write, created with its schema when it is not there.</summary>
public sealed class Database
{
    /// <summary>
    /// Built once in the constructor; Open makes a new connection from it on every call.
    /// </summary>
    private readonly string connectionString;

    public Database(string path)
    {
        // Null, empty and whitespace-only paths throw before any file is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // ReadWriteCreate lets SQLite create the file when it is missing instead of failing to
        // open it.
        connectionString = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();
        // Every statement uses IF NOT EXISTS or INSERT OR IGNORE, so running this against an
        // existing file leaves its tables, triggers and sync_state row as they are. A trigger
        // already present under the same name keeps its old body, even if the generated text has
        // changed.
        Write((connection, transaction) =>
        {
            using var command = SqlValues.Command(connection, transaction, Schema + Journal());
            command.ExecuteNonQuery();
        });
    }

    /// <summary>Runs the read on an open connection.</summary>
    public T Read<T>(Func<SqliteConnection, T> read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // The connection is disposed as soon as the delegate returns, so the result must be fully
        // materialised and not a reader or lazy query still tied to it.
        using var connection = Open();
        return read(connection);
    }

    /// <summary>Runs the write in one transaction: committed when it returns, rolled back when it throws.</summary>
    public void Write(Action<SqliteConnection, SqliteTransaction> write)
    {
        ArgumentNullException.ThrowIfNull(write);
        using var connection = Open();
        // If the delegate throws, Commit is never reached, and disposing the uncommitted
        // transaction makes SQLite discard everything the delegate wrote.
        using var transaction = connection.BeginTransaction();
        write(connection, transaction);
        transaction.Commit();
    }

    /// <summary>The scope SettingsStore.Save holds around its write. Nothing restricts writes, so it allows what is allowed anyway.</summary>
    public static IDisposable Allow() => new Scope();

    /// <summary>
    /// The caller owns the returned open connection and must dispose it; Read and Write do this
    /// with using.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Triggers that note every insert, update and delete of a shared table in sync_journal, keyed as ShareFolder keys its
    /// rows; an update that moves a row's key notes the old key as a delete. Nothing is noted while another copy's rows go in.
    /// </summary>
    private static string Journal()
        => string.Concat(ShareFolder.Tables.Select(t =>
        {
            // Builds a JSON array of the table's key columns on the NEW or OLD row. For keys id
            // and position, key("OLD") gives json_array(OLD.id, OLD.position), so a composite key
            // becomes one text value that can be stored and compared.
            var key = (string row) => $"json_array({string.Join(", ", t.Keys.Select(k => row + "." + k))})";
            // The table name and the op go in as SQL literals, while the key expression is
            // evaluated by SQLite against the affected row.
            var note = (string row, string op) => $"INSERT INTO sync_journal (tbl, key, op) VALUES ('{t.Table}', {key(row)}, '{op}');";
            // Reads the single sync_state row that the schema inserts with id 1. While importing
            // is 1 this WHEN clause is false, so none of the three triggers writes to the journal.
            const string quiet = "(SELECT importing FROM sync_state WHERE id = 1) = 0";
            // In the update trigger the delete is noted first, and only when the old and new key
            // arrays differ; IS NOT also compares NULLs as equal. An in-place update therefore
            // yields one upsert, and a key change yields a delete followed by an upsert, in that
            // seq order.
            return $"""
                CREATE TRIGGER IF NOT EXISTS {t.Table}_noted_insert AFTER INSERT ON {t.Table} WHEN {quiet}
                BEGIN {note("NEW", "upsert")} END;
                CREATE TRIGGER IF NOT EXISTS {t.Table}_noted_update AFTER UPDATE ON {t.Table} WHEN {quiet}
                BEGIN
                    INSERT INTO sync_journal (tbl, key, op) SELECT '{t.Table}', {key("OLD")}, 'delete' WHERE {key("OLD")} IS NOT {key("NEW")};
                    {note("NEW", "upsert")}
                END;
                CREATE TRIGGER IF NOT EXISTS {t.Table}_noted_delete AFTER DELETE ON {t.Table} WHEN {quiet}
                BEGIN {note("OLD", "delete")} END;

                """;
        }));

    /// <summary>
    /// Instants and dates are stored as TEXT in the SqlValues formats. sync_journal's AUTOINCREMENT
    /// seq only grows and is never reused after deletes, which gives recorded changes a lasting
    /// order. presence_events gets a random hex uid by default, so each event has a unique text id
    /// beside its integer id.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS settings (id INTEGER PRIMARY KEY, json TEXT);
        CREATE TABLE IF NOT EXISTS heartbeat (id INTEGER PRIMARY KEY, run_id TEXT, last_alive TEXT);
        CREATE TABLE IF NOT EXISTS presence_events (
            id INTEGER PRIMARY KEY, uid TEXT NOT NULL UNIQUE DEFAULT (lower(hex(randomblob(16)))),
            at TEXT, kind TEXT, recovered INTEGER, pc TEXT);
        CREATE TABLE IF NOT EXISTS pc_seen (pc TEXT PRIMARY KEY, at TEXT, last_input TEXT);
        CREATE TABLE IF NOT EXISTS projects (
            id TEXT PRIMARY KEY, name TEXT, color TEXT, is_default INTEGER, archived INTEGER, show_in_tray INTEGER, sort_order INTEGER);
        CREATE TABLE IF NOT EXISTS project_fields (project_id TEXT, position INTEGER, key TEXT, value TEXT, PRIMARY KEY (project_id, position));
        CREATE TABLE IF NOT EXISTS project_tags (project_id TEXT, key TEXT, value TEXT, PRIMARY KEY (project_id, key));
        CREATE TABLE IF NOT EXISTS tag_orders (key TEXT, value TEXT, ord TEXT, PRIMARY KEY (key, value));
        CREATE TABLE IF NOT EXISTS tag_sets (id TEXT PRIMARY KEY, tags TEXT);
        CREATE TABLE IF NOT EXISTS tag_picks (segment_id TEXT PRIMARY KEY, key TEXT, value TEXT, project_id TEXT, at TEXT);
        CREATE TABLE IF NOT EXISTS destinations (id TEXT PRIMARY KEY, position INTEGER, json TEXT);
        CREATE TABLE IF NOT EXISTS segments (id TEXT PRIMARY KEY, start_at TEXT, end_at TEXT, project_id TEXT, source TEXT, note TEXT);
        CREATE TABLE IF NOT EXISTS breaks (id TEXT PRIMARY KEY, start_at TEXT, end_at TEXT, regular_break_id TEXT);
        CREATE TABLE IF NOT EXISTS timer_runs (id TEXT PRIMARY KEY, start_at TEXT, end_at TEXT);
        CREATE TABLE IF NOT EXISTS amount_entries (
            id TEXT PRIMARY KEY, date TEXT, project_id TEXT, seconds INTEGER, note TEXT, start_at TEXT, end_at TEXT);
        CREATE TABLE IF NOT EXISTS day_marks (id TEXT PRIMARY KEY, date TEXT, at TEXT, kind TEXT);
        CREATE TABLE IF NOT EXISTS time_off (id TEXT PRIMARY KEY, start_at TEXT, end_at TEXT, kind TEXT);
        CREATE TABLE IF NOT EXISTS away_resolutions (
            id TEXT PRIMARY KEY, start_at TEXT, end_at TEXT, kind TEXT, project_id TEXT, created_at TEXT);
        CREATE TABLE IF NOT EXISTS day_checks (date TEXT PRIMARY KEY);
        CREATE TABLE IF NOT EXISTS copy_snapshots (
            destination_id TEXT, period_start TEXT, row_key TEXT, cells_json TEXT, copied_at TEXT, filled INTEGER,
            PRIMARY KEY (destination_id, period_start, row_key));
        CREATE TABLE IF NOT EXISTS destination_done (destination_id TEXT, date TEXT, done_at TEXT, PRIMARY KEY (destination_id, date));
        CREATE TABLE IF NOT EXISTS day_remote (date TEXT PRIMARY KEY, remote INTEGER);
        CREATE TABLE IF NOT EXISTS day_values (date TEXT, value_id TEXT, value TEXT, PRIMARY KEY (date, value_id));
        CREATE TABLE IF NOT EXISTS day_changes (destination_id TEXT, date TEXT, value TEXT, text TEXT, PRIMARY KEY (destination_id, date, value));
        CREATE TABLE IF NOT EXISTS meetings (id TEXT PRIMARY KEY, start_at TEXT, end_at TEXT, subject TEXT, series_id TEXT, answer TEXT);
        CREATE TABLE IF NOT EXISTS meeting_plans (meeting_id TEXT PRIMARY KEY, project_id TEXT);
        CREATE TABLE IF NOT EXISTS meeting_rules (id TEXT PRIMARY KEY, kind TEXT, value TEXT, title TEXT, action TEXT, project_id TEXT);
        CREATE TABLE IF NOT EXISTS project_billing (project_id TEXT PRIMARY KEY, billable INTEGER, rate REAL);
        CREATE TABLE IF NOT EXISTS tag_rates (key TEXT, value TEXT, rate REAL, PRIMARY KEY (key, value));
        CREATE TABLE IF NOT EXISTS billed_days (date TEXT, project_id TEXT, invoice TEXT, PRIMARY KEY (date, project_id));
        CREATE TABLE IF NOT EXISTS invoices (number TEXT PRIMARY KEY, customer TEXT, from_date TEXT, to_date TEXT, total REAL, made_at TEXT);
        CREATE TABLE IF NOT EXISTS invoice_voids (number TEXT PRIMARY KEY, voided_at TEXT);
        CREATE TABLE IF NOT EXISTS invoice_files (number TEXT PRIMARY KEY, path TEXT);
        CREATE TABLE IF NOT EXISTS sync_journal (seq INTEGER PRIMARY KEY AUTOINCREMENT, tbl TEXT, key TEXT, op TEXT);
        CREATE TABLE IF NOT EXISTS sync_state (id INTEGER PRIMARY KEY, exported INTEGER NOT NULL DEFAULT 0, importing INTEGER NOT NULL DEFAULT 0);
        INSERT OR IGNORE INTO sync_state (id) VALUES (1);
        CREATE TABLE IF NOT EXISTS sync_applied (pc TEXT PRIMARY KEY, file TEXT);

        """;

    private sealed class Scope : IDisposable
    {
        public void Dispose()
        {
        }
    }
}

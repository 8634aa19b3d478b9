using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Data.Sync;

/// <summary>
/// Two or more copies of the app keep their own databases. They agree on everything by exchanging differences: each copy writes
/// the rows that changed since it last wrote, into a file that belongs to its own folder. A copy reads everyone else's files in
/// file-name order and makes its database match; a file it has read is never read again.
///
/// A file is never written in place and never changed; it is only deleted by the copy that wrote it, once the others have read
/// it or it is old enough. The same difference can be read twice and the result does not change.
/// </summary>
public sealed class ShareFolder
{
    /// <summary>Every table whose rows move between the copies, with the columns that identify a row in it.</summary>
    internal static readonly (string Table, string[] Keys)[] Tables =
    [
        ("projects", ["id"]),
        ("project_fields", ["project_id", "position"]),
        ("project_tags", ["project_id", "key"]),
        ("tag_orders", ["key", "value"]),
        ("tag_sets", ["id"]),
        ("destinations", ["id"]),
        ("presence_events", ["uid"]),
        ("segments", ["id"]),
        ("tag_picks", ["segment_id"]),
        ("breaks", ["id"]),
        ("timer_runs", ["id"]),
        ("amount_entries", ["id"]),
        ("day_marks", ["id"]),
        ("time_off", ["id"]),
        ("away_resolutions", ["id"]),
        ("day_checks", ["date"]),
        ("copy_snapshots", ["destination_id", "period_start", "row_key"]),
        ("destination_done", ["destination_id", "date"]),
        ("day_remote", ["date"]),
        ("day_values", ["date", "value_id"]),
        ("meetings", ["id"]),
        ("meeting_plans", ["meeting_id"]),
        ("meeting_rules", ["id"]),
        ("day_changes", ["destination_id", "date", "value"]),
        ("project_billing", ["project_id"]),
        ("tag_rates", ["key", "value"]),
        ("billed_days", ["date", "project_id"]),
        ("invoices", ["number"]),
        ("invoice_voids", ["number"]),
    ];

    private const string Extension = ".json";
    private const string AppliedFile = "applied.state";
    private const string SettingsFile = "settings.state";
    private const string AliveFile = "alive.state";
    private static readonly TimeSpan KeepAtMost = TimeSpan.FromDays(30);
    /// <summary>
    /// Tidy does nothing until this copy has more than this many change files.
    /// </summary>
    private const int TidyAbove = 10;

    private readonly Database _database;
    private readonly Func<DateTimeOffset> _now;

    public ShareFolder(Database database, string folder, string pc, Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(pc);
        ArgumentNullException.ThrowIfNull(now);
        _database = database;
        Folder = folder;
        Pc = Safe(pc);
        _now = now;
    }

    public string Folder { get; }
    public string Pc { get; }
    private string Own => Path.Combine(Folder, Pc);

    /// <summary>
    /// Gives every existing row a place in the journal, so the next export carries all of it. Join and Tidy call this themselves;
    /// Export does not.
    /// </summary>
    public void NoteEverything()
        => _database.Write((connection, transaction) =>
        {
            foreach (var (table, keys) in Tables)
            {
                // Each journal entry keys a row by a JSON array of its key column values, in the
                // order listed in Tables. Row and Delete read that array back by position, so the
                // two orders must stay the same.
                Execute(connection, transaction,
                    $"INSERT INTO sync_journal (tbl, key, op) SELECT '{table}', json_array({string.Join(", ", keys)}), 'upsert' FROM {table};");
            }
        });

    /// <summary>
    /// Connects this copy to the folder. When other copies have been writing there, their files are applied first; then every
    /// existing row is noted, so the next export carries this copy's whole state. Returns how many rows were applied.
    /// </summary>
    public int Join()
    {
        // Files are only imported when some subfolder belongs to another copy. A folder holding
        // only this copy's own files is not read back.
        var others = Directory.Exists(Folder)
            && Directory.GetDirectories(Folder).Select(Path.GetFileName).Any(p => !string.Equals(p, Pc, StringComparison.OrdinalIgnoreCase));
        var applied = others ? Import() : 0;
        // Noting happens after the import, so the full export also carries the rows just taken
        // over.
        NoteEverything();
        return applied;
    }

    /// <summary>Empties the journal of this database, so nothing noted so far is ever exported.</summary>
    public static void ForgetNotes(Database database)
    {
        ArgumentNullException.ThrowIfNull(database);
        database.Write((connection, transaction) => Execute(connection, transaction, "DELETE FROM sync_journal;"));
    }

    /// <summary>Writes this copy's unwritten changes as their own file. Returns how many rows it carries, which may be 0.</summary>
    public int Export()
    {
        var (last, changes) = _database.Read(connection =>
        {
            var exported = Scalar(connection, "SELECT exported FROM sync_state WHERE id = 1;");
            var entries = new List<(long Seq, string Tbl, string Key, string Op)>();
            using (var read = connection.CreateCommand())
            {
                read.CommandText = "SELECT seq, tbl, key, op FROM sync_journal WHERE seq > @exported ORDER BY seq;";
                read.Parameters.AddWithValue("@exported", exported);
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    entries.Add((reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3)));
                }
            }
            if (entries.Count == 0)
            {
                return (exported, new JsonArray());
            }

            // A row noted more than once travels once, as its latest state.
            var latest = entries.GroupBy(e => (e.Tbl, e.Key)).Select(g => g.Last()).OrderBy(e => e.Seq);
            var changes = new JsonArray();
            foreach (var e in latest)
            {
                // A row noted as an upsert that is no longer there travels as a delete. The op
                // stored in the journal only decides whether the row is looked up.
                var change = e.Op == "upsert" ? Row(connection, e.Tbl, e.Key) : null;
                changes.Add(new JsonObject
                {
                    ["table"] = e.Tbl,
                    ["key"] = JsonNode.Parse(e.Key),
                    ["op"] = change is null ? "delete" : "upsert",
                    ["row"] = change,
                });
            }
            // The new mark is the highest sequence read, not the highest one kept. Entries that
            // were folded into a later one are still counted as written.
            return (entries[^1].Seq, changes);
        });
        if (changes.Count == 0)
        {
            // Nothing changed since the last file: nothing to say and nothing to write.
            return 0;
        }

        Directory.CreateDirectory(Own);
        // The name is a fixed-width UTC moment, a dash, and the last sequence padded to ten
        // digits; sequence 42 becomes "0000000042". Fixed widths make ordinal name order the same
        // as time order, and Import and Tidy both rely on that.
        var name = _now().UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture)
            + "-" + last.ToString("D10", CultureInfo.InvariantCulture) + Extension;
        var file = new JsonObject { ["pc"] = Pc, ["changes"] = changes };
        // A file that is being written has a different name, so no other copy can read it while it is half there.
        var staging = Path.Combine(Own, name + ".partial");
        File.WriteAllText(staging, file.ToJsonString());
        File.Move(staging, Path.Combine(Own, name), overwrite: true);

        // The journal is cleared only after the file is in place. If writing throws, the entries
        // stay and go out with the next export.
        _database.Write((connection, transaction) =>
        {
            using var forget = connection.CreateCommand();
            forget.Transaction = transaction;
            forget.CommandText = "UPDATE sync_state SET exported = @last WHERE id = 1; DELETE FROM sync_journal WHERE seq <= @last;";
            forget.Parameters.AddWithValue("@last", last);
            forget.ExecuteNonQuery();
        });
        return changes.Count;
    }

    /// <summary>
    /// Reads every file of every other copy that has not been read yet, in file-name order, and makes the database match, then
    /// writes what was read here. Returns how many rows were applied.
    /// </summary>
    public int Import(bool includeOwn = false)
    {
        if (!Directory.Exists(Folder))
        {
            return 0;
        }

        var pending = new List<(string Pc, string File)>();
        foreach (var other in Directory.GetDirectories(Folder).Select(Path.GetFileName).OfType<string>())
        {
            // Own files are only read when includeOwn is set. Folder names are compared without
            // case here, but ordinally when sorting.
            if (!includeOwn && string.Equals(other, Pc, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // This is the name of the last file applied from that copy. An empty string sorts
            // before every name, so a copy never applied before has all of its files read.
            var last = _database.Read(connection => Text(connection, "SELECT file FROM sync_applied WHERE pc = @pc;", other)) ?? string.Empty;
            pending.AddRange(Directory.GetFiles(Path.Combine(Folder, other), "*" + Extension)
                .Select(Path.GetFileName).OfType<string>()
                // A name starts with the moment it was made, so one made earlier never outranks one made later.
                .Where(f => string.CompareOrdinal(f, last) > 0)
                .Select(f => (other, f)));
        }
        // Moments first, then the copies, by name.
        var files = pending
            .OrderBy(p => p.File, StringComparer.Ordinal)
            .ThenBy(p => p.Pc, StringComparer.Ordinal)
            .ToList();

        // Every file is read before the database is touched, in parallel: the readings are the slow part of catching up.
        var bodies = ReadAll(files.Select(f => Path.Combine(Folder, f.Pc, f.File)).ToList());
        var applied = 0;
        for (var i = 0; i < files.Count; i++)
        {
            // A file without a changes array still goes through Apply with no changes. It is
            // recorded as applied and is not read again.
            var changes = (JsonNode.Parse(bodies[i])?["changes"] as JsonArray) ?? new JsonArray();
            applied += Apply(files[i].Pc, files[i].File, changes);
        }

        // This runs even when no file was new. The record is only rewritten when its text differs
        // from what is already there.
        RecordApplied();
        return applied;
    }

    /// <summary>
    /// Fills in the shared settings that this copy's own settings file does not name yet, from the other copies' files, the most
    /// recently changed first, and writes them back under this copy's own time. Returns the merged settings, or null when nothing
    /// came across.
    /// </summary>
    public TrackingSettings? CatchUpSettings(TrackingSettings settings)
    {
        var own = ReadSettings(Pc);
        if (own is null)
        {
            return null;
        }

        var shared = SharedSettings.Of(settings);
        // Only the settings this copy's own file does not name at all.
        var missing = shared.Select(p => p.Key).Where(key => !own.Value.Settings.ContainsKey(key)).ToList();
        if (missing.Count == 0)
        {
            return null;
        }

        // The copy that changed its settings most recently is asked first.
        var others = OtherSettings().OrderByDescending(s => s.At).ToList();
        var fromOthers = new JsonObject();
        foreach (var key in missing)
        {
            // When no copy names the key, FirstOrDefault yields a default tuple with null
            // Settings, and the key stays unset.
            var value = others.FirstOrDefault(s => s.Settings.ContainsKey(key)).Settings?[key];
            if (value is not null)
            {
                fromOthers[key] = value.DeepClone();
            }
        }

        var merged = SharedSettings.Merge(settings, fromOthers);
        // The file keeps this copy's own change time, so filling gaps never makes this copy look
        // like the latest to change.
        WriteSettings(own.Value.At, SharedSettings.Of(merged));
        // Null means the merge changed nothing the caller needs to apply, even though the file was
        // rewritten.
        return JsonNode.DeepEquals(SharedSettings.Of(merged), shared) ? null : merged;
    }

    /// <summary>
    /// Writes what is shared about settings when it has changed since this copy last did, so an unchanged setting never writes
    /// a file again.
    /// </summary>
    public void ExportSettings(TrackingSettings settings)
    {
        var shared = SharedSettings.Of(settings);
        var own = ReadSettings(Pc);
        // The settings are compared as JSON, so an unchanged value never rewrites the file or
        // moves its time forward.
        if (own is not null && JsonNode.DeepEquals(own.Value.Settings, shared))
        {
            return;
        }

        // Without a file of its own while other copies have one, this copy dates its settings as oldest, so theirs win.
        var changedAt = own is null && OtherSettings().Any() ? DateTimeOffset.UnixEpoch : _now();
        WriteSettings(changedAt, shared);
    }

    /// <summary>
    /// Takes over the shared settings of the copy that changed them most recently, when that is later than this copy's own last
    /// change, and returns the merged settings. Null when nothing came across.
    /// </summary>
    /// <param name="includeOwn">Whether files this copy wrote itself are taken as well.</param>
    public TrackingSettings? ImportSettings(TrackingSettings settings, bool includeOwn = false)
    {
        // When own files are included, nothing counts as seen yet, so even this copy's own file
        // can be taken.
        var newest = includeOwn ? DateTimeOffset.MinValue : ReadSettings(Pc)?.At ?? DateTimeOffset.MinValue;
        var others = OtherSettings().ToList();
        if (includeOwn && ReadSettings(Pc) is { } own)
        {
            others.Add(own);
        }

        if (others.Count == 0)
        {
            return null;
        }

        var (at, settingsJson) = others.MaxBy(s => s.At);
        // A time equal to this copy's own does not count as newer, so settings already taken over
        // are not taken again.
        if (at <= newest)
        {
            return null;
        }

        // The other copy's time is kept. The next import then finds nothing newer and returns
        // null.
        WriteSettings(at, settingsJson);
        var merged = SharedSettings.Merge(settings, settingsJson);
        return JsonNode.DeepEquals(SharedSettings.Of(merged), SharedSettings.Of(settings)) ? null : merged;
    }

    /// <summary>
    /// Signs this copy in to the folder: which computer it reports for, and when it wrote this.
    /// </summary>
    /// <param name="lastInput">When this copy last received the user's input, if it has received any.</param>
    public void WriteAlive(string presencePc, DateTimeOffset? lastInput = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(presencePc);
        Directory.CreateDirectory(Own);
        var body = new JsonObject { ["pc"] = presencePc, ["at"] = _now().ToString("O", CultureInfo.InvariantCulture) };
        if (lastInput is { } input)
        {
            body["input"] = input.ToString("O", CultureInfo.InvariantCulture);
        }
        var json = body.ToJsonString();
        // The name is changed in a single move, so a reader never sees half a file.
        var staging = Path.Combine(Own, AliveFile + ".partial");
        File.WriteAllText(staging, json);
        File.Move(staging, Path.Combine(Own, AliveFile), overwrite: true);
    }

    /// <summary>Who signed in to the folder, and when: every other copy that wrote a sign of life.</summary>
    public IReadOnlyList<(string Pc, DateTimeOffset At)> ReadAlive()
        => ReadAliveWithInput().Select(a => (a.Pc, a.At)).ToArray();

    /// <summary>
    /// Who signed in to the folder, when, and when that copy last got the user's input if it said so.
    /// </summary>
    public IReadOnlyList<(string Pc, DateTimeOffset At, DateTimeOffset? Input)> ReadAliveWithInput()
    {
        if (!Directory.Exists(Folder))
        {
            return [];
        }

        var alive = new List<(string, DateTimeOffset, DateTimeOffset?)>();
        foreach (var other in Directory.GetDirectories(Folder).Where(d => !string.Equals(Path.GetFileName(d), Pc, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var path = Path.Combine(other, AliveFile);
                // A record without a pc name or a readable at time is skipped. An unreadable input
                // time only drops the input.
                if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject record
                    && (string?)record["pc"] is { Length: > 0 } name
                    && DateTimeOffset.TryParse((string?)record["at"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp))
                {
                    DateTimeOffset? input = DateTimeOffset.TryParse((string?)record["input"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var touch) ? touch : null;
                    alive.Add((name, stamp, input));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                // A file that cannot be read counts as no sign of life.
            }
        }

        return alive;
    }

    /// <summary>The copies whose work is in a folder, by name: the subfolders holding change files or a settings file.</summary>
    public static IReadOnlyList<string> PcsIn(string folder)
    {
        try
        {
            // Subfolders with no change file and no settings file, such as ones holding only a
            // sign of life, are not listed.
            return Directory.Exists(folder)
                ? Directory.GetDirectories(folder).Where(d => Directory.EnumerateFiles(d, "*" + Extension).Any() || File.Exists(Path.Combine(d, SettingsFile))).Select(Path.GetFileName).OfType<string>().Order(StringComparer.OrdinalIgnoreCase).ToArray()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The settings each other copy wrote to the folder, with when. Per copy one file holds the whole shared settings and is
    /// replaced when they change.
    /// </summary>
    private IEnumerable<(DateTimeOffset At, JsonObject Settings)> OtherSettings()
        => !Directory.Exists(Folder) ? [] : Directory.GetDirectories(Folder).Select(d => Path.GetFileName(d)).OfType<string>().Where(p => !string.Equals(p, Pc, StringComparison.OrdinalIgnoreCase)).Select(ReadSettings).OfType<(DateTimeOffset, JsonObject)>();

    private (DateTimeOffset At, JsonObject Settings)? ReadSettings(string pc)
    {
        try
        {
            var path = Path.Combine(Folder, pc, SettingsFile);
            return File.Exists(path)
                && JsonNode.Parse(File.ReadAllText(path)) is JsonObject record
                && record["settings"] is JsonObject settings
                && DateTimeOffset.TryParse((string?)record["changedAt"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
                    ? ((DateTimeOffset At, JsonObject Settings)?)(at, settings)
                    : null;
        }
        // A settings file that cannot be read counts as no file.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private void WriteSettings(DateTimeOffset at, JsonObject shared)
    {
        Directory.CreateDirectory(Own);
        var record = new JsonObject { ["changedAt"] = at.ToString("O", CultureInfo.InvariantCulture), ["settings"] = shared.DeepClone() };
        var staging = Path.Combine(Own, SettingsFile + ".partial");
        File.WriteAllText(staging, record.ToJsonString());
        File.Move(staging, Path.Combine(Own, SettingsFile), overwrite: true);
    }

    /// <summary>
    /// Deletes this copy's own change files once there are more than a few of them: those every other copy has already applied,
    /// and those older than a month. Before that, every row is noted and exported again, so a new file carries all that the
    /// deleted ones did. Returns how many files were deleted.
    /// </summary>
    public int Tidy()
    {
        if (!Directory.Exists(Own))
        {
            return 0;
        }

        var own = OwnFiles();
        // A copy with ten files or fewer is left alone, even when some are old.
        if (own.Count <= TidyAbove)
        {
            return 0;
        }

        // For each other copy, this is the last of this copy's files it reports as applied, or an
        // empty string when it reports none.
        var received = Directory.GetDirectories(Folder).Select(Path.GetFileName).OfType<string>()
            .Where(p => !string.Equals(p, Pc, StringComparison.OrdinalIgnoreCase))
            .Select(p => AppliedBy(p)?[Pc] is JsonValue value && value.TryGetValue<string>(out var got) ? got : string.Empty).ToList();
        // With no other copies, oldest is null and every own file may go. An empty entry keeps all
        // files except those past the month.
        var oldest = received.Count == 0 ? null : received.Min(StringComparer.Ordinal);
        // This is written in the same format as the front of a file name, so comparing against it
        // sorts by time. A name older than thirty days sorts below it.
        var monthAgo = (_now() - KeepAtMost).UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture);
        // A file at or before the oldest applied name has been read by everyone, because every
        // reader applies files in name order.
        var drop = own.Where(f => oldest is null || string.CompareOrdinal(f, oldest) <= 0 || string.CompareOrdinal(f, monthAgo) < 0).ToList();
        if (drop.Count == 0)
        {
            return 0;
        }

        // A full export first, so the rows the deleted files carried live on in the newest file.
        NoteEverything();
        Export();
        var removed = 0;
        foreach (var name in drop)
        {
            try
            {
                File.Delete(Path.Combine(Own, name));
                removed++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be deleted now is left for the next tidy.
            }
        }
        return removed;
    }

    private List<string> OwnFiles()
        => Directory.GetFiles(Own, "*" + Extension).Select(Path.GetFileName).OfType<string>().Order(StringComparer.Ordinal).ToList();

    private JsonObject? AppliedBy(string pc)
    {
        var path = Path.Combine(Folder, pc, AppliedFile);
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>Reads every named file, in parallel, and gives the bodies back in the same order. The first one that could not be read is what the single read would have raised.</summary>
    private static string[] ReadAll(IReadOnlyList<string> paths)
    {
        var texts = new string[paths.Count];
        try
        {
            // At most eight files are read at once.
            Parallel.For(0, paths.Count, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => texts[i] = File.ReadAllText(paths[i]));
        }
        catch (AggregateException exception) when (exception.InnerExceptions.Count > 0)
        {
            // The first inner exception is rethrown with its own stack trace. Callers see what a
            // single File.ReadAllText would have thrown, not an AggregateException.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerExceptions[0]).Throw();
        }
        return texts;
    }

    /// <summary>
    /// Writes which file has been applied from every copy into this copy's own folder, so the other copies know which of their
    /// files may go. Written only when it differs from the file there already, so that an unchanged state writes nothing.
    /// </summary>
    private void RecordApplied()
    {
        var applied = _database.Read(connection =>
        {
            var rows = new JsonObject();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT pc, file FROM sync_applied ORDER BY pc;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                rows[reader.GetString(0)] = reader.GetString(1);
            }
            return rows;
        });
        // Nothing has been applied yet: there is nothing to write down.
        if (applied.Count == 0)
        {
            return;
        }

        var text = applied.ToJsonString();
        var path = Path.Combine(Own, AppliedFile);
        if (File.Exists(path) && File.ReadAllText(path) == text)
        {
            return;
        }

        Directory.CreateDirectory(Own);
        File.WriteAllText(path, text);
    }

    private int Apply(string pc, string name, JsonArray changes)
    {
        // Upserts go in list order and deletes in reverse list order, so a row is inserted after
        // the rows it points to and deleted before them. Changes for tables not in the list are
        // dropped and not counted.
        var order = Tables.Select((t, index) => (t.Table, index)).ToDictionary(t => t.Table, t => t.index, StringComparer.Ordinal);
        var known = changes.OfType<JsonObject>().Where(c => order.ContainsKey((string?)c["table"] ?? string.Empty)).ToList();
        _database.Write((connection, transaction) =>
        {
            // Foreign keys are checked only at the end of the batch, and the importing flag is set while the changes go in.
            Execute(connection, transaction, "PRAGMA defer_foreign_keys = ON; UPDATE sync_state SET importing = 1 WHERE id = 1;");
            foreach (var change in known.Where(c => (string?)c["op"] == "upsert").OrderBy(c => order[(string)c["table"]!]))
            {
                Upsert(connection, transaction, (string)change["table"]!, (JsonObject)change["row"]!);
            }
            foreach (var change in known.Where(c => (string?)c["op"] == "delete").OrderByDescending(c => order[(string)c["table"]!]))
            {
                Delete(connection, transaction, (string)change["table"]!, (JsonArray)change["key"]!);
            }
            Execute(connection, transaction, "UPDATE sync_state SET importing = 0 WHERE id = 1;");

            using var remember = connection.CreateCommand();
            remember.Transaction = transaction;
            // The applied file is recorded in the same transaction as its rows. A failed batch is
            // therefore read again next time.
            remember.CommandText = "INSERT INTO sync_applied (pc, file) VALUES (@pc, @file) ON CONFLICT (pc) DO UPDATE SET file = excluded.file;";
            remember.Parameters.AddWithValue("@pc", pc);
            remember.Parameters.AddWithValue("@file", name);
            remember.ExecuteNonQuery();
        });
        // Both upserts and deletes are counted, so the total is rows touched rather than rows
        // added.
        return known.Count;
    }

    /// <summary>
    /// Inserts or updates one row. Only the columns this copy's table has are written, so a row from a copy with more columns
    /// still goes in.
    /// </summary>
    private static void Upsert(SqliteConnection connection, SqliteTransaction transaction, string table, JsonObject row)
    {
        var keys = KeysOf(table);
        var have = ColumnsOf(connection, transaction, table);
        // presence_events are matched by uid; their local id never travels.
        var values = row.Select(p => p.Key).Where(c => table != "presence_events" || c != "id").Where(have.Contains).ToList();
        // Without this, the incoming default and the local one would both keep the flag.
        if (table == "projects" && row["is_default"]?.GetValue<long>() == 1)
        {
            // The flag has one holder: an incoming holder clears the holder this copy already had before it is written.
            using var clear = connection.CreateCommand();
            clear.Transaction = transaction;
            clear.CommandText = "UPDATE projects SET is_default = 0 WHERE is_default = 1 AND id <> @id;";
            clear.Parameters.AddWithValue("@id", (string)row["id"]!);
            clear.ExecuteNonQuery();
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var change = values.Where(c => !keys.Contains(c)).Select(c => $"{c} = excluded.{c}").ToList();
        command.CommandText =
            $"INSERT INTO {table} ({string.Join(", ", values)}) VALUES ({string.Join(", ", values.Select((_, i) => $"@p{i}"))}) "
            + (change.Count > 0 ? $"ON CONFLICT ({string.Join(", ", keys)}) DO UPDATE SET {string.Join(", ", change)};" : $"ON CONFLICT ({string.Join(", ", keys)}) DO NOTHING;");
        for (var i = 0; i < values.Count; i++)
        {
            command.Parameters.AddWithValue($"@p{i}", ValueOf(row[values[i]]));
        }
        command.ExecuteNonQuery();
    }

    private static HashSet<string> ColumnsOf(SqliteConnection connection, SqliteTransaction transaction, string table)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Table names here only ever come from the fixed Tables list.
        command.CommandText = "SELECT name FROM pragma_table_info('" + table + "');";
        using var reader = command.ExecuteReader();
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            columns.Add(reader.GetString(0));
        }
        return columns;
    }

    /// <summary>
    /// After changes from other copies are in, more than one segment may be running. Every running segment that is not the
    /// latest ends where the latest one starts. Returns how many were ended.
    /// </summary>
    public int EndOlderRunningLines()
    {
        var ended = 0;
        _database.Write((connection, transaction) =>
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // Every running segment that starts before the latest one is closed at the latest
            // start. For example, a segment running since 9:00 beside one since 9:30 ends at 9:30.
            // A single running segment is left alone.
            update.CommandText =
                "UPDATE segments SET end_at = (SELECT MAX(start_at) FROM segments WHERE end_at IS NULL) "
                + "WHERE end_at IS NULL AND start_at < (SELECT MAX(start_at) FROM segments WHERE end_at IS NULL);";
            ended = update.ExecuteNonQuery();
        });
        return ended;
    }

    private static void Delete(SqliteConnection connection, SqliteTransaction transaction, string table, JsonArray key)
    {
        var keys = KeysOf(table);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"DELETE FROM {table} WHERE {string.Join(" AND ", keys.Select((k, i) => $"{k} = @k{i}"))};";
        for (var i = 0; i < keys.Length; i++)
        {
            // A missing key part binds NULL. NULL equals nothing in SQL, so such a delete removes
            // no row.
            command.Parameters.AddWithValue($"@k{i}", ValueOf(i < key.Count ? key[i] : null));
        }
        command.ExecuteNonQuery();
    }

    /// <summary>Reads a row by its key; null when the row is not there.</summary>
    private static JsonObject? Row(SqliteConnection connection, string table, string key)
    {
        var keys = KeysOf(table);
        var values = JsonNode.Parse(key) as JsonArray ?? new JsonArray();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT * FROM {table} WHERE {string.Join(" AND ", keys.Select((k, i) => $"{k} = @k{i}"))};";
        for (var i = 0; i < keys.Length; i++)
        {
            command.Parameters.AddWithValue($"@k{i}", ValueOf(i < values.Count ? values[i] : null));
        }
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        var row = new JsonObject();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            // Integers, reals and text keep their type. Any other value, such as a blob, travels
            // as its invariant string.
            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i) switch
            {
                long v => JsonValue.Create(v),
                double v => JsonValue.Create(v),
                string v => JsonValue.Create(v),
                _ => JsonValue.Create(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)),
            };
        }
        return row;
    }

    private static object ValueOf(JsonNode? node) => node is not JsonValue value
        ? DBNull.Value
        : value.GetValueKind() switch
        {
            JsonValueKind.Number => value.TryGetValue<long>(out var whole) ? whole : value.GetValue<double>(),
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.True => 1L,
            JsonValueKind.False => 0L,
            _ => DBNull.Value,
        };

    private static string[] KeysOf(string table) => Tables.First(t => t.Table == table).Keys;

    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    private static long Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return Convert.ToInt64(command.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
    }

    private static string? Text(SqliteConnection connection, string sql, string pc)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("@pc", pc);
        return command.ExecuteScalar() as string;
    }

    private static string Safe(string pc)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters that cannot appear in a file name become '-', so "a/b" becomes "a-b". A name
        // that trims to nothing becomes "PC".
        var safe = new string(pc.Trim().Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        return safe.Length == 0 ? "PC" : safe;
    }
}

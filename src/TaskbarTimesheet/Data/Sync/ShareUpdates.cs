using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TaskbarTimesheet.Data.Sync;

/// <summary>The newest installer a shared folder offers, as described by the note in its `updates/`
/// subfolder.</summary>
public sealed record SharedUpdate(Version Version, string File, string Sha256, long Size, string Pc,
    DateTimeOffset At, DateOnly? ReleasedOn = null);

/// <summary>Where an update lands on its way out. One installer at a time — the newest — with a note
/// beside it saying what it is, its SHA-256 and its size.</summary>
public sealed class ShareUpdates
{
    private const string Subfolder = "updates";
    private const string NoteFile = "update.json";
    private const string PartialSuffix = ".partial";

    private readonly string _folder;
    private readonly Func<DateTimeOffset> _now;

    // Hashing a candidate newer than this machine's build reads all of it, so the last result is kept.
    private (string File, long Size, DateTime ModifiedUtc, string Sha256)? _checked;

    public ShareUpdates(string folder, Func<DateTimeOffset> now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(now);
        // Every file this class reads or writes lives under the `updates` subfolder of the given
        // folder.
        _folder = Path.Combine(folder, Subfolder);
        _now = now;
    }

    /// <summary>The note left by the last worker to publish — the version on offer — or nothing when
    /// no installer was ever published or the note cannot be read.</summary>
    public SharedUpdate? Latest()
    {
        var path = Path.Combine(_folder, NoteFile);
        try
        {
            if (!File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject note)
                return null;
            // Version, file, hash, size and time are all required. The worker name defaults to
            // empty, and a missing or malformed release date leaves only that field null.
            return Version.TryParse((string?)note["version"], out var version)
                        && (string?)note["file"] is { Length: > 0 } file
                        && (string?)note["sha256"] is { Length: > 0 } sha
                        && (long?)note["size"] is { } size
                        && DateTimeOffset.TryParse((string?)note["at"], CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var at)
                ? new SharedUpdate(version, Path.Combine(_folder, Path.GetFileName(file)), sha, size,
                    (string?)note["pc"] ?? string.Empty, at, ReleasedOn(note))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            // An update note is only a convenience; a note mid-copy or unreadable to us means no offer.
            return null;
        }
    }

    /// <summary>Put a copy of the installer there, replacing every other, and write the note for it.
    /// Returns false when the installer does not exist or is not newer than the one already on
    /// offer — two workers must not write back and forth, each "finding" the other's copy newer
    /// every poll.</summary>
    public bool Publish(string installer, Version version, string pc, DateOnly? releasedOn = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installer);
        ArgumentNullException.ThrowIfNull(version);
        // An equal version is refused too, so republishing the same build never rewrites the
        // folder.
        if (!File.Exists(installer) || Latest() is { } current && current.Version >= version)
            return false;
        Directory.CreateDirectory(_folder);

        // The name comes from `Version.ToString()`, e.g. 1.4.2 gives
        // TaskbarTimesheet-Setup-1.4.2.exe.
        var name = $"TaskbarTimesheet-Setup-{version}.exe";
        var destination = Path.Combine(_folder, name);
        // Copied under a partial name and then moved, so a worker quitting at the wrong moment leaves
        // the old installer (or none) rather than the beginnings of the new one.
        File.Copy(installer, destination + PartialSuffix, overwrite: true);
        File.Move(destination + PartialSuffix, destination, overwrite: true);

        var note = new JsonObject
        {
            ["version"] = version.ToString(),
            ["file"] = name,
            ["sha256"] = Sha256(destination),
            ["size"] = new FileInfo(destination).Length,
            ["pc"] = pc,
            ["at"] = _now().ToString("O", CultureInfo.InvariantCulture),
        };
        if (releasedOn is { } release)
            note["releasedOn"] = release.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The note is written last, and under its own partial name, so nobody finds a note naming an
        // installer that is not there yet.
        File.WriteAllText(Path.Combine(_folder, NoteFile + PartialSuffix), note.ToJsonString());
        File.Move(Path.Combine(_folder, NoteFile + PartialSuffix), Path.Combine(_folder, NoteFile),
            overwrite: true);

        // Only the newest installer is wanted, so clear out the previous ones now.
        foreach (var old in Directory.GetFiles(_folder, "TaskbarTimesheet-Setup-*.exe")
                     .Where(f => !string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase)))
            File.Delete(old);
        return true;
    }

    /// <summary>The shared installer, but only when it is newer than the one running — and then only
    /// once its length and SHA-256 say what its note claims. `null` otherwise; file errors are not
    /// thrown.</summary>
    public SharedUpdate? NewerThan(Version current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // An offer with the same version as the running build is not an update.
        if (Latest() is not { } shared || shared.Version <= current)
            return null;
        try
        {
            var file = new FileInfo(shared.File);
            // The length check runs first, so a file of the wrong size is rejected without reading
            // it through.
            if (!file.Exists || file.Length != shared.Size)
                return null;
            // The cached hash is reused only while path, length and write time are unchanged. Any
            // difference triggers a full rehash.
            if (_checked is not { } seen
                // `FullName` rather than the given folder: one file, spelled one way.
                || seen.File != file.FullName || seen.Size != file.Length
                || seen.ModifiedUtc != file.LastWriteTimeUtc)
                _checked = (file.FullName, file.Length, file.LastWriteTimeUtc, Sha256(file.FullName));
            // The case is ignored because `ToHexString` gives uppercase, while a note's hash may
            // be in either case.
            return string.Equals(_checked.Value.Sha256, shared.Sha256, StringComparison.OrdinalIgnoreCase)
                ? shared
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static DateOnly? ReleasedOn(JsonObject note)
        => DateOnly.TryParseExact((string?)note["releasedOn"], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var released)
        ? released
        : null;

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}

using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Data;

namespace TaskbarTimesheet.Data.Tests;

/// <summary>A temporary folder for a test's database files, deleted with it.</summary>
public sealed class Temp : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("timesheet-tests-").FullName;

    /// <summary>The day the tests record on.</summary>
    public static readonly DateOnly Day = new(2026, 12, 7);

    public Database Database(string name = "data.db") => new(Path.Combine(Folder, name));

    /// <summary>An instant of <see cref="Day"/>, in UTC.</summary>
    public static DateTimeOffset At(int hour, int minute = 0) => new(Day, new TimeOnly(hour, minute), TimeSpan.Zero);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}

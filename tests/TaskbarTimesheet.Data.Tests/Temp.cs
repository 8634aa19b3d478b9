using Microsoft.Data.Sqlite;
using TaskbarTimesheet.Data;

namespace TaskbarTimesheet.Data.Tests;

/// <summary>A temporary folder for a test's database files, deleted with it.</summary>
public sealed class Temp : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("timesheet-tests-").FullName;

    public Database Database(string name = "data.db") => new(Path.Combine(Folder, name));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}

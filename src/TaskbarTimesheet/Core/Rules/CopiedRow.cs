namespace TaskbarTimesheet.Core.Rules;

/// <summary>A row a copy wrote to a destination: its key, its cells and whether it was filled.</summary>
public sealed record CopiedRow(string Key, IReadOnlyList<string> Cells, bool Filled);

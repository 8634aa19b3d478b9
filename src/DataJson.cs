using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaskbarTimesheet.Data.Repositories;

/// <summary>Serializer shared by the repositories whose columns hold structured values.</summary>
internal static class DataJson
{
    /// <summary>
    /// Enums are written as names, so stored values survive reordering of enum members.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };
}

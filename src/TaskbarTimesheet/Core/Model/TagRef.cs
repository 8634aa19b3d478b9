using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaskbarTimesheet.Core.Model;

/// <summary>A tag: a key and its value.</summary>
public sealed record TagRef(string Key, string Value)
{
    /// <summary>The id a timer is switched onto to run as this tag: the same for the same key and value.</summary>
    [JsonIgnore]
    public Guid ChoiceId => NameId("tag", JsonSerializer.Serialize(new[] { Key, Value }));

    /// <summary>A name-based id: the first 16 bytes of the SHA-256 of the kind and the name.</summary>
    internal static Guid NameId(string kind, string name)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes(kind + ":" + name)).AsSpan(0, 16));
}

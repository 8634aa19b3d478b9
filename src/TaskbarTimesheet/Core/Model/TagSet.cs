using System.Text.Json;

namespace TaskbarTimesheet.Core.Model;

/// <summary>One or more tags that a timer runs as together: a project carrying all of them is picked.</summary>
public sealed class TagSet
{
    private TagSet(IReadOnlyList<TagRef> tags)
    {
        Tags = tags;
    }

    /// <summary>The tags, by key and then value.</summary>
    public IReadOnlyList<TagRef> Tags { get; }

    public bool IsSingle => Tags.Count == 1;

    /// <summary>A single tag's own id; a larger set's id is made from its tags.</summary>
    public Guid ChoiceId => IsSingle ? Tags[0].ChoiceId : TagRef.NameId("set", Encode());

    public static TagSet Of(IReadOnlyList<TagRef> tags)
        => new(tags.OrderBy(t => t.Key, StringComparer.Ordinal).ThenBy(t => t.Value, StringComparer.Ordinal).ToList());

    public string Encode() => JsonSerializer.Serialize(Tags);

    /// <summary>The set encoded in the text; null for null, unreadable or empty text.</summary>
    public static TagSet? Decode(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<List<TagRef>>(text) is { Count: > 0 } tags ? Of(tags) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Whether the project carries every tag of the set.</summary>
    public bool Matches(IReadOnlyCollection<TagRef> projectTags) => Tags.All(projectTags.Contains);
}

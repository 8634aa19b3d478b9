using TaskbarTimesheet.Core.Model;

namespace TaskbarTimesheet.Core.Rules;

/// <summary>Picks the project a tag or a set runs as.</summary>
public static class TagPicker
{
    /// <summary>
    /// One of <paramref name="pool"/> other than <paramref name="except"/>: at random, or the one picked most recently,
    /// the first in pool order when none of them ever was. Null when there is none.
    /// </summary>
    public static Guid? Pick(
        IReadOnlyList<Guid> pool, IReadOnlyDictionary<Guid, DateTimeOffset> lastPicked, TagOrder order, Random random, Guid? except)
    {
        var candidates = pool.Where(id => id != except).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        if (order == TagOrder.Random)
        {
            return candidates[random.Next(candidates.Count)];
        }

        var picked = candidates.Where(lastPicked.ContainsKey).ToList();
        return picked.Count > 0 ? picked.MaxBy(id => lastPicked[id]) : candidates[0];
    }
}

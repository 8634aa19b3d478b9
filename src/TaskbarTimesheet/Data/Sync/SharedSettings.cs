using System.Text.Json;
using System.Text.Json.Nodes;
using TaskbarTimesheet.Core.Model;
using TaskbarTimesheet.Data.Repositories;

namespace TaskbarTimesheet.Data.Sync;

/// <summary>The part of the settings that the copies share: all of them but those local to one computer.</summary>
internal static class SharedSettings
{
    private static readonly string[] Local = [nameof(TrackingSettings.ShareFolder)];

    /// <summary>The settings as DataJson.Options writes them, less the local ones.</summary>
    public static JsonObject Of(TrackingSettings settings)
    {
        var all = JsonSerializer.SerializeToNode(settings, DataJson.Options)!.AsObject();
        foreach (var key in Local)
        {
            all.Remove(key);
        }

        return all;
    }

    /// <summary>The settings with each shared key of <paramref name="shared"/> taken over; the rest stay.</summary>
    public static TrackingSettings Merge(TrackingSettings settings, JsonObject shared)
    {
        var all = JsonSerializer.SerializeToNode(settings, DataJson.Options)!.AsObject();
        foreach (var (key, value) in shared.Where(p => !Local.Contains(p.Key)))
        {
            all[key] = value?.DeepClone();
        }

        return all.Deserialize<TrackingSettings>(DataJson.Options)!;
    }
}

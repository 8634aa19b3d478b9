namespace TaskbarTimesheet.Core.Model;

/// <summary>The settings document.</summary>
public sealed record TrackingSettings
{
    /// <summary>The folder the copies share; local to one computer.</summary>
    public string? ShareFolder { get; init; }

    public string? InvoicePrefix { get; init; }

    public int InvoiceStart { get; init; } = 1;
}

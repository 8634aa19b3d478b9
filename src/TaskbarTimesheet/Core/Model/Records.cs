namespace TaskbarTimesheet.Core.Model;

/// <summary>A flat-rate entry: work logged as an amount on a date, optionally placed in time.</summary>
public sealed record AmountEntry(Guid Id, DateOnly Date, Guid? ProjectId, TimeSpan Amount, string? Note)
{
    public DateTimeOffset? Start { get; init; }
    public DateTimeOffset? End { get; init; }
}

/// <summary>How an away span was accounted for.</summary>
public sealed record AwayResolution(Guid Id, DateTimeOffset Start, DateTimeOffset End, ResolvedAs ResolvedAs, Guid? ProjectId);

/// <summary>A day of a project billed on an invoice.</summary>
public sealed record BilledDay(DateOnly Date, Guid ProjectId, string Invoice);

/// <summary>A break; an open one has no end yet.</summary>
public sealed record BreakPeriod(Guid Id, DateTimeOffset Start, DateTimeOffset? End, Guid? RegularBreakId);

/// <summary>A marker at an instant of a day.</summary>
public sealed record DayMark(Guid Id, DateOnly Date, DateTimeOffset At, DayMarkKind Kind);

/// <summary>A delivery destination; stored as JSON.</summary>
public sealed record Destination(Guid Id, string Name);

/// <summary>An invoice as it was made.</summary>
public sealed record Invoice(string Number, string Customer, DateOnly From, DateOnly To, decimal Total, DateTimeOffset MadeAt);

/// <summary>An invoice with whether it was voided and the file it was saved to.</summary>
public sealed record InvoiceRecord(Invoice Invoice, bool Voided, string? File);

/// <summary>A calendar meeting, with the user's reply and the project planned for it.</summary>
public sealed record Meeting(string Id, DateTimeOffset Start, DateTimeOffset End, string Subject, string? SeriesId)
{
    public MeetingAnswer? Answer { get; init; }
    public Guid? Planned { get; init; }
}

/// <summary>A rule that sorts meetings whose subject or series matches its value.</summary>
public sealed record MeetingRule(Guid Id, MeetingRuleKind Kind, string Value, string Title, MeetingAction Action, Guid? ProjectId);

/// <summary>A presence event; Pc names the computer it was logged on.</summary>
public sealed record PresenceEvent(DateTimeOffset At, PresenceKind Kind, bool Recovered)
{
    public string? Pc { get; init; }
}

/// <summary>A project with its ordered fields.</summary>
public sealed record Project(Guid Id, string Name, string Color, bool IsDefault, bool Archived, bool ShowInTray, IReadOnlyList<ProjectField> Fields);

/// <summary>Whether a project is billed, and at what rate.</summary>
public sealed record ProjectBilling(Guid ProjectId, bool Billable, decimal? Rate);

/// <summary>One key and value of a project's fields.</summary>
public sealed record ProjectField(string Key, string Value);

/// <summary>A tag carried by a project.</summary>
public sealed record ProjectTag(Guid ProjectId, string Key, string Value);

/// <summary>A recorded span; PickedFrom is the tag or set its project was picked by.</summary>
public sealed record Segment(Guid Id, DateTimeOffset Start, DateTimeOffset? End, Guid ProjectId, SegmentSource Source, string? Note = null)
{
    public TagSet? PickedFrom { get; init; }
}

/// <summary>The rate billed for a tag.</summary>
public sealed record TagRate(TagRef Tag, decimal Rate);

/// <summary>An absence.</summary>
public sealed record TimeOff(Guid Id, DateTimeOffset Start, DateTimeOffset End, DayMarkKind Kind);

/// <summary>A timer run; an open one has no end yet.</summary>
public sealed record TimerRun(Guid Id, DateTimeOffset Start, DateTimeOffset? End);

namespace TaskbarTimesheet.Core.Model;

/// <summary>Where a span came from.</summary>
public enum SegmentSource
{
    Manual,
    Timer,
}

/// <summary>How a tag picks among the projects carrying it.</summary>
public enum TagOrder
{
    MostRecent,
    Random,
}

public enum PresenceKind
{
    Boot,
    Logout,
}

/// <summary>The kinds of absence that day marks and time off carry.</summary>
public enum DayMarkKind
{
    Vacation,
    Sick,
    Holiday,
}

public enum MeetingAnswer
{
    Accepted,
    Declined,
}

/// <summary>What a meeting rule matches of a meeting.</summary>
public enum MeetingRuleKind
{
    Subject,
    Series,
}

public enum MeetingAction
{
    Plan,
    Ignore,
}

/// <summary>How an away span was accounted for.</summary>
public enum ResolvedAs
{
    Work,
    Break,
    Private,
}

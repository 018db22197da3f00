namespace Fortune.Core;

/// <summary>
/// A daily reminder at Hour:Minute local time. LastNotifiedDate is the last day a reminder was
/// claimed, and ScheduledFrom is when the schedule was last started or changed.
/// </summary>
public sealed record DailyReminderSettings(
    bool Enabled,
    int Hour,
    int Minute,
    bool PlaySound,
    DateOnly? LastNotifiedDate,
    DateTime ScheduledFrom)
{
    public DailyReminderSettings Validate()
    {
        if (Hour is < 0 or > 23 || Minute is < 0 or > 59) throw new ArgumentException("알림 시간을 확인해 주세요.");
        return this;
    }

    /// <summary>
    /// Due once the day's reminder time has come and nothing was sent that day. A time that had
    /// already passed when the schedule was set waits until the next day.
    /// </summary>
    public bool IsDue(DateTime localNow)
    {
        var dueAt = localNow.Date.AddHours(Hour).AddMinutes(Minute);
        return Enabled
            && LastNotifiedDate != DateOnly.FromDateTime(localNow)
            && localNow >= dueAt
            && dueAt >= ScheduledFrom;
    }
}

/*
 * Integration tests for ProfileStore against a real database file in a temporary folder per test
 * instance. They check that profiles, display settings and reminder settings have defaults before
 * any save, come back normalised, and keep the old value when a save is refused. The reminder
 * tests step through one fixed day hour by hour to show when a reminder can be claimed, that it is
 * claimed at most once a day, and how a release hands the day back.
 */
using Fortune.Core;

namespace Fortune.Core.Tests;

/// <summary>
/// Each test gets its own database file in a new temporary folder, removed afterwards.
/// </summary>
public class StoreTests : IDisposable
{
    /// <summary>
    /// Midnight of a fixed day; the reminder tests add hours to it instead of reading the clock.
    /// </summary>
    private static readonly DateTime Day = new(2025, 3, 1);
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a distinct folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "fortune-" + Guid.NewGuid().ToString("N"));
    private string DatabasePath => Path.Combine(_folder, "fortune.db");

    public void Dispose()
    {
        // The check is needed because Directory.Delete throws when the folder does not exist.
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Profiles_AreEmptyFirstThenStoredNormalised()
    {
        // Fresh store instances show that values persist in the file. The partner compares equal
        // without normalising, so it is stored as given.
        Assert.Equal(new Profiles(), await new ProfileStore(DatabasePath).LoadAsync());
        var user = new Profile(" 김하늘 ", "female", "1990-05-17", null, "solar", true);
        var partner = new Profile("이바다", "male", "1989-11-02", "23:10", "lunar", true);
        await new ProfileStore(DatabasePath).SaveAsync(new Profiles(user, partner));
        Assert.Equal(new Profiles(user.Normalize(), partner), await new ProfileStore(DatabasePath).LoadAsync());
    }

    [Fact]
    public async Task Profiles_InvalidOneIsRefusedAndStoredOneStays()
    {
        var store = new ProfileStore(DatabasePath);
        var saved = new Profiles(new Profile("김하늘", "female", "1990-05-17", null, "solar", false));
        await store.SaveAsync(saved);
        // A refused save leaves the earlier profile readable unchanged.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new Profiles(saved.User! with { Name = "" })));
        Assert.Equal(saved, await store.LoadAsync());
    }

    [Fact]
    public async Task Display_HasDefaultsUntilSavedAndRefusesInvalid()
    {
        var store = new ProfileStore(DatabasePath);
        // The defaults before any save are scale 100, batang and normal spacing.
        Assert.Equal(new DisplaySettings(100, "batang", "normal"), await store.LoadDisplayAsync());
        var saved = new DisplaySettings(120, "gothic", "wide");
        await store.SaveDisplayAsync(saved);
        // A scale of 300 is refused, and a fresh store still reads the earlier settings.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveDisplayAsync(saved with { FontScale = 300 }));
        Assert.Equal(saved, await new ProfileStore(DatabasePath).LoadDisplayAsync());
    }

    [Theory]
    [InlineData(79, "batang", "normal", "글자 크기를 확인해 주세요.")]
    [InlineData(200, "serif", "normal", "글꼴을 확인해 주세요.")]
    [InlineData(80, "gothic", "tight", "줄 간격을 확인해 주세요.")]
    public void Display_ValidateNamesTheBadField(int scale, string family, string spacing, string message)
    {
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => new DisplaySettings(scale, family, spacing).Validate()).Message);
    }

    [Fact]
    public async Task Reminder_SaveRestartsScheduleOnlyOnEnableOrTimeChange()
    {
        var store = new ProfileStore(DatabasePath);
        // The defaults are disabled, 09:00, sound on, and never notified.
        var initial = await store.LoadReminderAsync();
        Assert.Equal((false, 9, 0, true, (DateOnly?)null), (initial.Enabled, initial.Hour, initial.Minute, initial.PlaySound, initial.LastNotifiedDate));

        var enabled = initial with { Enabled = true, Hour = 7 };
        // Enabling the reminder sets ScheduledFrom to the save time.
        await store.SaveReminderAsync(enabled, Day.AddHours(6));
        Assert.Equal(Day.AddHours(6), (await store.LoadReminderAsync()).ScheduledFrom);
        await store.ClaimReminderAsync(Day.AddHours(8));
        // The claim at 08:00, after the 07:00 reminder time, records the day. Changing only the
        // sound keeps that day and the old ScheduledFrom.
        await store.SaveReminderAsync(enabled with { PlaySound = false }, Day.AddHours(9));
        Assert.Equal(enabled with { PlaySound = false, LastNotifiedDate = DateOnly.FromDateTime(Day), ScheduledFrom = Day.AddHours(6) }, await store.LoadReminderAsync());
        // Changing the minute restarts the schedule from the save time.
        await store.SaveReminderAsync(enabled with { Minute = 30 }, Day.AddHours(10));
        Assert.Equal(Day.AddHours(10), (await store.LoadReminderAsync()).ScheduledFrom);

        // Hour 24 is refused by the save as well as by Validate.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveReminderAsync(enabled with { Hour = 24 }, Day));
        Assert.Throws<ArgumentException>(() => (enabled with { Minute = 60 }).Validate());
    }

    [Fact]
    public async Task Reminder_IsClaimedOnceADayAndReleasedOnFailure()
    {
        var store = new ProfileStore(DatabasePath);
        var settings = await store.LoadReminderAsync() with { Enabled = true };
        // The reminder is enabled at the default 09:00 and scheduled from 08:00.
        await store.SaveReminderAsync(settings, Day.AddHours(8));
        var today = DateOnly.FromDateTime(Day);

        // At 8.9 hours, which is 08:54, it is still too early. The 09:00 claim returns the
        // settings as they were before, with no last date. A second claim that day returns null.
        Assert.Null(await store.ClaimReminderAsync(Day.AddHours(8.9)));
        var claimed = await store.ClaimReminderAsync(Day.AddHours(9));
        Assert.Null(claimed!.LastNotifiedDate);
        Assert.Null(await store.ClaimReminderAsync(Day.AddHours(12)));

        // Releasing with the claimed day and the earlier value restores the unclaimed state, so
        // the day can be claimed again.
        await store.ReleaseReminderAsync(today, claimed.LastNotifiedDate);
        Assert.NotNull(await store.ClaimReminderAsync(Day.AddHours(12)));
        // A release that names a different day than the stored one changes nothing.
        await store.ReleaseReminderAsync(today.AddDays(-1), null);
        Assert.Equal(today, (await store.LoadReminderAsync()).LastNotifiedDate);
        Assert.NotNull(await store.ClaimReminderAsync(Day.AddDays(1).AddHours(9)));
    }

    [Fact]
    public async Task Reminder_TimeAlreadyPassedWhenScheduledWaitsForTheNextDay()
    {
        var store = new ProfileStore(DatabasePath);
        // The reminder is scheduled at 10:00, after that day's 09:00 time, so even 23:00 is
        // refused and the first claim comes the next morning.
        await store.SaveReminderAsync(await store.LoadReminderAsync() with { Enabled = true }, Day.AddHours(10));
        Assert.Null(await store.ClaimReminderAsync(Day.AddHours(23)));
        Assert.NotNull(await store.ClaimReminderAsync(Day.AddDays(1).AddHours(9)));
    }

    [Fact]
    public async Task Store_CancelledCallThrowsAndTheNextOneWorks()
    {
        var store = new ProfileStore(DatabasePath);
        // An already cancelled token makes the call throw, and the store still works afterwards.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.LoadAsync(new CancellationToken(true)));
        Assert.Equal(new Profiles(), await store.LoadAsync());
    }
}

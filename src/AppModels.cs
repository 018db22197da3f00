/*
 * Defines the request and result shapes for fortune readings, plus the checks a request must pass
 * before it is built. A birth profile validates and normalizes itself. The request factory
 * normalizes the user and, for compatibility readings, the partner, then checks the reading type
 * and target date and flattens everything into request fields. The result classes map to JSON,
 * with explicit names on many properties and an extension-data dictionary that keeps fields no
 * other member claims.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fortune.Core;

public sealed record Profile(
    string Name,
    string Gender,
    string BirthDate,
    string? BirthTime,
    string CalendarType,
    bool BirthLunarIntercalation)
{
    /// <summary>
    /// Returns a normalized copy, or throws ArgumentException with a Korean user-facing message at
    /// the first check that fails. The date must match yyyy-MM-dd exactly, so a value such as
    /// "2000-1-5" is rejected.
    /// </summary>
    public Profile Normalize()
    {
        if (string.IsNullOrWhiteSpace(Name)) throw new ArgumentException("이름 또는 별명을 입력해 주세요.");
        if (Gender is not ("male" or "female")) throw new ArgumentException("성별을 선택해 주세요.");
        if (CalendarType is not ("solar" or "lunar")) throw new ArgumentException("양력 또는 음력을 선택해 주세요.");
        if (!DateOnly.TryParseExact(BirthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new ArgumentException("생년월일을 확인해 주세요.");
        // A null birth time is accepted as unknown. Any non-null value must be 24-hour HH:mm, such
        // as "19:00".
        if (BirthTime is not null && !TimeOnly.TryParseExact(BirthTime, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new ArgumentException("태어난 시간을 확인해 주세요. 예: 19:00");
        // The leap-month flag survives only for lunar dates, so a solar profile always carries
        // false.
        return this with { Name = Name.Trim(), BirthDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), BirthLunarIntercalation = CalendarType == "lunar" && BirthLunarIntercalation };
    }
}

public sealed record FortuneRequest(
    string Type,
    string Locale,
    string Name,
    string Gender,
    string BirthDate,
    string? BirthTime,
    string CalendarType,
    bool BirthLunarIntercalation,
    string? TargetDate,
    int? TargetYear,
    Profile? Partner)
{
    /// <summary>
    /// Korea Standard Time is UTC+9 with no daylight saving, so 16:00 UTC already counts as 01:00
    /// of the next KST day.
    /// </summary>
    public static DateOnly TodayKst => DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9));

    /// <summary>
    /// Range checks compare the target against the today argument, not against TodayKst.
    /// </summary>
    public static FortuneRequest Create(Profile user, Profile? partner, string type, DateOnly target, DateOnly today)
    {
        user = user.Normalize();
        if (type is not ("today" or "monthly" or "saju" or "tojeong" or "new_year" or "compatibility")) throw new ArgumentException("지원하지 않는 운세 종류입니다.");
        // For compatibility a partner is required and normalized. For every other type any partner
        // passed in is discarded.
        partner = type == "compatibility" ? (partner ?? throw new ArgumentException("궁합을 보려면 상대 정보를 입력해 주세요.")).Normalize() : null;
        if (type == "monthly")
        {
            // Monthly targets snap to the first of the month, and only this month or next month is
            // allowed. When today is in December, AddMonths(1) gives January of the next year, so
            // the year rollover is handled.
            target = new DateOnly(target.Year, target.Month, 1);
            var current = new DateOnly(today.Year, today.Month, 1);
            if (target != current && target != current.AddMonths(1)) throw new ArgumentException("월간운은 이번 달과 다음 달을 선택할 수 있습니다.");
        }
        if (type == "tojeong" && target.Year != today.Year && target.Year != today.Year + 1) throw new ArgumentException("토정비결은 올해와 내년을 선택할 수 있습니다.");
        // This year range applies to every type and is checked after the monthly snap.
        if (target.Year is < 1900 or > 2100) throw new ArgumentException("조회 연도는 1900년부터 2100년까지입니다.");
        // Today and compatibility send only TargetDate, and monthly sends both TargetDate and
        // TargetYear. Tojeong and new_year send only the year, and saju sends neither. Locale is
        // always "ko".
        return new FortuneRequest(type, "ko", user.Name, user.Gender, user.BirthDate, user.BirthTime, user.CalendarType, user.BirthLunarIntercalation, type is "saju" or "tojeong" or "new_year" ? null : target.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), type is "monthly" or "tojeong" or "new_year" ? target.Year : null, partner);
    }
}

public sealed class ComputedProfile
{
    /// <summary>
    /// Collects every JSON property that no other member of this class maps.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement> Details { get; init; } = new();
    public SajuPillars? Saju { get; init; }
    /// <summary>
    /// Read from and written as "today_score", not "scores".
    /// </summary>
    [JsonPropertyName("today_score")] public Dictionary<string, int> Scores { get; init; } = new();
    public List<string> Keywords { get; init; } = [];
    public CompatibilityInfo? Compatibility { get; init; }

    /// <summary>
    /// Left out of the output while it holds the default JsonElement, that is, when it was never
    /// set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public JsonElement Analysis { get; init; }
}

public sealed class CompatibilityInfo
{
    [JsonPropertyName("overall_score")] public int OverallScore { get; init; }
    public Dictionary<string, int> Scores { get; init; } = new();
    [JsonPropertyName("purpose_scores")] public Dictionary<string, int> PurposeScores { get; init; } = new();
    public List<string> Keywords { get; init; } = [];
    public List<CompatibilityDay> Calendar { get; init; } = [];
    public DailyCompatibility? Daily { get; init; }
}

public sealed class CompatibilityDay
{
    public DateOnly Date { get; init; }
    public int Score { get; init; }
    public string Label { get; init; } = "";
    public string Level { get; init; } = "";
    [JsonPropertyName("basis_summary")] public string BasisSummary { get; init; } = "";
}

public sealed class DailyCompatibility
{
    public DateOnly Date { get; init; }
    public int Score { get; init; }
    [JsonPropertyName("temperature_label")] public string TemperatureLabel { get; init; } = "";
    public string Summary { get; init; } = "";
    public Dictionary<string, int> Scores { get; init; } = new();
    [JsonPropertyName("good_action")] public string GoodAction { get; init; } = "";
    [JsonPropertyName("avoid_action")] public string AvoidAction { get; init; } = "";
    public string Message { get; init; } = "";
    public CompatibilityBasis? Basis { get; init; }
}

public sealed class CompatibilityBasis
{
    public string Summary { get; init; } = "";
    public List<string> Tags { get; init; } = [];
}

public sealed class SajuPillars
{
    [JsonPropertyName("year_pillar_hanja")] public string Year { get; init; }
    [JsonPropertyName("month_pillar_hanja")] public string Month { get; init; }
    [JsonPropertyName("day_pillar_hanja")] public string Day { get; init; }
    [JsonPropertyName("hour_pillar_hanja")] public string? Hour { get; init; }
    [JsonPropertyName("birth_time_branch")] public string? BirthTimeBranch { get; init; }
}

public sealed class FortuneReading
{
    public ComputedProfile? Profile { get; init; }
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public List<FortuneSection> Sections { get; init; } = [];
    /// <summary>
    /// Starts as empty strings, so a reading without a lucky property still has a non-null value.
    /// </summary>
    public LuckyInfo Lucky { get; init; } = new("", "");
    public List<string> Cautions { get; init; } = [];
    public string Advice { get; init; } = "";
    public List<MonthlyFortune> Monthly { get; init; } = [];
}

public sealed record FortuneSection(string Title, string Body);

public sealed record LuckyInfo(string Color, string Number);

/// <summary>
/// Month, Title, Body and Score are constructor fields. The snake_case properties below are
/// optional and default to empty strings.
/// </summary>
public sealed record MonthlyFortune(
    int Month,
    string Title,
    string Body,
    int Score)
{
    [JsonPropertyName("ganji_hanja")] public string GanjiHanja { get; init; } = "";
    [JsonPropertyName("ten_god")] public string TenGod { get; init; } = "";
    [JsonPropertyName("tojeong_signal")] public string TojeongSignal { get; init; } = "";
}

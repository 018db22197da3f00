/*
 * Unit tests for the core model types, driven only through public calls. The profile tests fix how
 * Normalize trims and validates, and which message each bad field raises. The request tests check
 * which target date, target year and partner each reading type sends, and the windows allowed
 * around a fixed today. The remaining tests cover a snake_case JSON round trip with the shared
 * options, lease cancellation order, and analytics labels.
 */
using System.Text.Json;
using Fortune.Core;

namespace Fortune.Core.Tests;

public class ProfileTests
{
    [Fact]
    public void Normalize_TrimsNameAndKeepsLeapFlagOnlyForLunar()
    {
        // The name loses its surrounding spaces, and the leap flag is cleared because the calendar
        // is solar.
        var solar = new Profile(" 김하늘 ", "female", "1990-05-17", null, "solar", true).Normalize();
        Assert.Equal(new Profile("김하늘", "female", "1990-05-17", null, "solar", false), solar);
        // The same record switched to lunar keeps the flag after normalising, so only the calendar
        // type decides whether the flag is cleared.
        Assert.True((solar with { CalendarType = "lunar", BirthLunarIntercalation = true }).Normalize().BirthLunarIntercalation);
    }

    [Theory]
    [InlineData(" ", "male", "1990-05-17", null, "solar", "이름 또는 별명을 입력해 주세요.")]
    [InlineData("a", "other", "1990-05-17", null, "solar", "성별을 선택해 주세요.")]
    [InlineData("a", "male", "1990-05-17", null, "julian", "양력 또는 음력을 선택해 주세요.")]
    [InlineData("a", "male", "1990-02-30", null, "solar", "생년월일을 확인해 주세요.")]
    [InlineData("a", "male", "1990-05-17", "", "solar", "태어난 시간을 확인해 주세요. 예: 19:00")]
    public void Normalize_RefusesInvalidFields(string name, string gender, string date, string? time, string calendar, string message)
    {
        // Each row breaks exactly one field, so the message shows which check ran; an empty birth
        // time is refused, while null means no time.
        var error = Assert.Throws<ArgumentException>(() => new Profile(name, gender, date, time, calendar, false).Normalize());
        Assert.Equal(message, error.Message);
    }
}

public class FortuneRequestTests
{
    private static readonly Profile User = new(" 김하늘 ", "female", "1990-05-17", "07:30", "solar", false);
    private static readonly Profile Partner = new("이바다", "male", "1989-11-02", null, "lunar", true);
    /// <summary>
    /// A fixed today, so the windows do not move with the clock.
    /// </summary>
    private static readonly DateOnly Today = new(2025, 3, 17);

    [Theory]
    [InlineData("today", "2025-03-17", null)]
    [InlineData("monthly", "2025-03-01", 2025)]
    [InlineData("saju", null, null)]
    [InlineData("tojeong", null, 2025)]
    [InlineData("new_year", null, 2025)]
    [InlineData("compatibility", "2025-03-17", null)]
    public void Create_SendsTargetsAndPartnerByType(string type, string? targetDate, int? targetYear)
    {
        // Today is passed as both target and today. Today and compatibility send the date. Monthly
        // sends the first of the month plus the year. Saju sends nothing. Tojeong and new_year
        // send only the year.
        var request = FortuneRequest.Create(User, Partner, type, Today, Today);
        Assert.Equal(("김하늘", targetDate, targetYear), (request.Name, request.TargetDate, request.TargetYear));
        // The partner is passed for every type but kept only for compatibility.
        Assert.Equal(type == "compatibility" ? Partner : null, request.Partner);
    }

    [Theory]
    [InlineData("monthly", "2025-04-30", null)]
    [InlineData("monthly", "2025-05-01", "월간운은 이번 달과 다음 달을 선택할 수 있습니다.")]
    [InlineData("tojeong", "2026-01-01", null)]
    [InlineData("tojeong", "2024-12-31", "토정비결은 올해와 내년을 선택할 수 있습니다.")]
    [InlineData("new_year", "2101-01-01", "조회 연도는 1900년부터 2100년까지입니다.")]
    [InlineData("weekly", "2025-03-17", "지원하지 않는 운세 종류입니다.")]
    [InlineData("compatibility", "2025-03-17", "궁합을 보려면 상대 정보를 입력해 주세요.")]
    public void Create_ChecksWindowsAndType(string type, string target, string? message)
    {
        // With today in March, monthly allows this month and next, so the last day of April passes
        // and the first of May fails. Tojeong allows this year and next. Years past 2100 fail.
        // Compatibility fails here because no partner is given.
        var create = () => FortuneRequest.Create(User, null, type, DateOnly.Parse(target), Today);
        if (message is null) create();
        else Assert.Equal(message, Assert.Throws<ArgumentException>(create).Message);
    }

    [Fact]
    public void TodayKst_IsTheDateNineHoursAheadOfUtc()
    {
        // KST is a fixed offset of nine hours from UTC, so the expected date needs no time zone
        // lookup.
        Assert.Equal(DateOnly.FromDateTime(DateTime.UtcNow.AddHours(9)), FortuneRequest.TodayKst);
    }
}

public class FortuneReadingTests
{
    private const string Sample = """
        {"title":"올해의 운세","summary":"무난","sections":[{"title":"애정","body":"좋음"}],
         "lucky":{"color":"빨강","number":"7"},"cautions":["과음"],"advice":"쉬기",
         "monthly":[{"month":1,"title":"1월","body":"평온","score":80,"ganji_hanja":"丙寅","ten_god":"식신","tojeong_signal":"길"}],
         "profile":{"saju":{"year_pillar_hanja":"庚午","month_pillar_hanja":"辛巳","day_pillar_hanja":"甲子","hour_pillar_hanja":null},
          "today_score":{"total":88},"keywords":["성실"],"element_balance":{"wood":2},
          "compatibility":{"overall_score":77,"purpose_scores":{"marriage":60},
           "calendar":[{"date":"2025-03-01","score":90,"label":"좋음","level":"high","basis_summary":"합"}],
           "daily":{"date":"2025-03-02","score":70,"temperature_label":"따뜻함","good_action":"산책","avoid_action":"다툼",
            "basis":{"summary":"육합","tags":["합"]}}}}}
        """;

    [Fact]
    public void Reading_ReadsSnakeCaseJsonAndWritesItBack()
    {
        // The shared JsonDefaults options map snake_case keys such as ganji_hanja and
        // overall_score onto the members.
        var reading = JsonSerializer.Deserialize<FortuneReading>(Sample, JsonDefaults.Options)!;
        Assert.Equal(new FortuneSection("애정", "좋음"), Assert.Single(reading.Sections));
        Assert.Equal(new LuckyInfo("빨강", "7"), reading.Lucky);
        Assert.Equal("丙寅", reading.Monthly[0].GanjiHanja);
        var profile = reading.Profile!;
        // The pillar keys lose their _pillar_hanja suffix. The inner total of today_score is read
        // into Scores.
        Assert.Equal(("庚午", "甲子", 88), (profile.Saju!.Year, profile.Saju.Day, profile.Scores["total"]));
        // Keys with no dedicated member, like element_balance, are kept in Details as raw JSON
        // elements.
        Assert.Equal(2, profile.Details["element_balance"].GetProperty("wood").GetInt32());
        var compatibility = profile.Compatibility!;
        Assert.Equal((77, 60), (compatibility.OverallScore, compatibility.PurposeScores["marriage"]));
        Assert.Equal((new DateOnly(2025, 3, 1), "합"), (compatibility.Calendar[0].Date, compatibility.Calendar[0].BasisSummary));
        Assert.Equal(("따뜻함", "다툼", "합"), (compatibility.Daily!.TemperatureLabel, compatibility.Daily.AvoidAction, compatibility.Daily.Basis!.Tags[0]));

        // Serializing again must bring back the original keys and must not add an analysis key.
        var written = JsonSerializer.Serialize(reading, JsonDefaults.Options);
        Assert.DoesNotContain("\"analysis\"", written);
        Assert.Contains("\"element_balance\"", written);
        Assert.Contains("\"today_score\"", written);
    }
}

public class RequestLifetimeTests
{
    [Fact]
    public void Begin_CancelsThePreviousLease()
    {
        // Each Begin cancels the lease before it, so only the newest is current. Disposing the
        // stale lease afterwards leaves the newer one alone.
        using var lifetime = new RequestLifetime();
        var first = lifetime.Begin();
        var second = lifetime.Begin();
        Assert.True(first.Token.IsCancellationRequested);
        Assert.False(first.IsCurrent);
        first.Dispose();
        Assert.True(second.IsCurrent);
        Assert.False(second.Token.IsCancellationRequested);
    }

    [Fact]
    public void Dispose_EndsTheLiveLeaseAndRefusesNewOnes()
    {
        // There is no using here because the test disposes the lifetime midway to check the live
        // lease and later Begin calls.
        var lifetime = new RequestLifetime();
        var lease = lifetime.Begin();
        lifetime.Dispose();
        Assert.False(lease.IsCurrent);
        Assert.True(lease.Token.IsCancellationRequested);
        Assert.Throws<ObjectDisposedException>(() => lifetime.Begin());
    }
}

public class AnalyticsTests
{
    [Fact]
    public void From_MapsBrowserAndEngineToLabels()
    {
        // Matching ignores case, so MSEdge and Google become edge and google, and naverwhale
        // becomes whale.
        var context = SearchAnalyticsContext.From("MSEdge", "Google");
        Assert.Equal(new Dictionary<string, object> { ["browser_type"] = "edge", ["search_engine"] = "google" }, context.Parameters());
        Assert.Equal("whale", SearchAnalyticsContext.From("naverwhale", "naver").Browser);
    }

    [Theory]
    [InlineData("safari", "google", "browserProcessName")]
    [InlineData("chrome", "altavista", "engine")]
    public void From_RefusesUnknownBrowserOrEngine(string browser, string engine, string parameter)
    {
        // An unknown value throws ArgumentException whose ParamName is browserProcessName or
        // engine.
        Assert.Equal(parameter, Assert.Throws<ArgumentException>(() => SearchAnalyticsContext.From(browser, engine)).ParamName);
    }

    [Theory]
    [InlineData("10.0.22631.1", "11", "10.0.22631")]
    [InlineData("10.0.19045", "10", "10.0.19045")]
    [InlineData("6.1.7601", "6.1", "6.1.7601")]
    public void FromVersion_LabelsTheRelease(string version, string release, string build)
    {
        // Under major 10, build 22631 is labelled release 11 and 19045 stays 10. Version 6.1 keeps
        // its major.minor. The build string drops the fourth part.
        Assert.Equal(new WindowsAnalyticsVersion(release, build), WindowsAnalyticsVersion.FromVersion(Version.Parse(version)));
    }
}

/*
 * Maps a browser process name and a search engine name onto fixed lowercase labels, throwing
 * ArgumentException for any name outside the accepted lists, and turns a Windows version into a
 * release label plus a three-part build string; an identity store contract returns a client id,
 * possibly derived from a given legacy one.
 */
namespace Fortune.Core;

public enum AnalyticsIdentityFailure
{
    InvalidCredential,
    MissingCredential,
    Conflict,
    NativeError,
    VerificationFailed,
}

public sealed record AnalyticsIdentity(string ClientId);

public interface IAnalyticsIdentityStore
{
    AnalyticsIdentity GetOrCreate(
        AnalyticsIdentity legacyIdentity,
        bool allowCreate,
        CancellationToken cancellationToken);
}

public sealed record SearchAnalyticsContext
{
    private SearchAnalyticsContext(string browser, string searchEngine)
    {
        Browser = browser;
        SearchEngine = searchEngine;
    }

    public string Browser { get; }
    public string SearchEngine { get; }

    public static SearchAnalyticsContext From(string browserProcessName, string engine)
    {
        // Matching ignores case: "MsEdge" becomes "edge", "NaverWhale" becomes "whale", and
        // "Brave" passes through as "brave".
        var browser = browserProcessName.ToLowerInvariant() switch
        {
            "msedge" => "edge",
            "whale" or "naverwhale" => "whale",
            "chrome" or "brave" or "opera" or "firefox" or "vivaldi" or "chromium" =>
                browserProcessName.ToLowerInvariant(),
            _ => throw new ArgumentException("지원하지 않는 분석 브라우저입니다.", nameof(browserProcessName)),
        };
        var searchEngine = engine.ToLowerInvariant();
        // The engine is lowercased before checking, so "Google" is accepted and stored as
        // "google".
        if (searchEngine is not ("google" or "ecosia" or "yandex" or "bing" or "daum" or "nate"
                or "naver" or "yahoo" or "baidu" or "brave" or "qwant" or "duckduckgo"
                or "startpage" or "zum"))
        {
            throw new ArgumentException("지원하지 않는 분석 검색엔진입니다.", nameof(engine));
        }
        return new SearchAnalyticsContext(browser, searchEngine);
    }

    /// <summary>
    /// A new dictionary is built on each call, keyed browser_type and search_engine.
    /// </summary>
    internal Dictionary<string, object> Parameters() => new()
    {
        ["browser_type"] = Browser,
        ["search_engine"] = SearchEngine,
    };
}

public sealed record WindowsAnalyticsVersion(string Release, string Build)
{
    public static WindowsAnalyticsVersion FromVersion(Version version)
    {
        // For example 10.0.22631 gives release "11" and build "10.0.22631", 10.0.19045 gives "10",
        // and 6.1.7601 gives "6.1".
        var release = version.Major == 10
            ? version.Build >= 22000 ? "11" : "10"
            : $"{version.Major}.{version.Minor}";
        return new WindowsAnalyticsVersion(release, version.ToString(3));
    }
}

/*
 * Checks UsageHistory's in-memory live baseline and its merge of session files kept under
 * ConfigStore.DataDir. It also checks that AppLanguage switches, translates and stores the chosen
 * language. All of this is process-wide or on-disk state, which is why each test clears or
 * restores it.
 */
namespace PhantomTunnel.Tests;

public class UsageAndLanguageTests
{
    static UsageHistory.Site Site(string host, long total, int day = 1) =>
        new() { Host = host, Total = total, LastSeen = new DateTimeOffset(2026, 1, day, 0, 0, 0, TimeSpan.Zero) };

    [Fact]
    public void The_session_baseline_is_subtracted_and_cleared()
    {
        // The baseline is subtracted per host: a.com is 130 − 100 = 30, b.com drops out at 0, and
        // c.com is not in the baseline so it stays at 7.
        UsageHistory.SetLiveBaseline(new() { Site("a.com", 100), Site("b.com", 50) });
        var after = UsageHistory.AfterBaseline(new() { Site("a.com", 130), Site("b.com", 50), Site("c.com", 7) });
        Assert.Equal(new[] { ("a.com", 30L), ("c.com", 7L) }, after.Select(s => (s.Host, s.Total)));
        UsageHistory.ClearLiveBaseline();
        // Once the baseline is cleared nothing is subtracted, so all three hosts remain.
        Assert.Equal(3, UsageHistory.AfterBaseline(new() { Site("a.com", 1), Site("b.com", 1), Site("c.com", 1) }).Count);
    }

    [Fact]
    public void Kept_sessions_merge_per_host_and_clear()
    {
        UsageHistory.Clear();
        var folder = Path.Combine(ConfigStore.DataDir, "usage");
        Directory.CreateDirectory(folder);
        // a.com merges as 10 + 5 = 15 with the later lastSeen of day 2. b.com has no lastSeen, and
        // the unparsable broken.json is skipped.
        File.WriteAllText(Path.Combine(folder, "s1.json"),
            "{\"sites\":[{\"host\":\"a.com\",\"total\":10,\"lastSeen\":\"2026-01-02T00:00:00Z\"}]}");
        File.WriteAllText(Path.Combine(folder, "s2.json"),
            "{\"sites\":[{\"host\":\"a.com\",\"total\":5,\"lastSeen\":\"2026-01-01T00:00:00Z\"},{\"host\":\"b.com\",\"total\":1}]}");
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{");
        var merged = UsageHistory.MergedSites().OrderBy(s => s.Host).ToList();
        Assert.Equal(new[] { ("a.com", 15L, 2), ("b.com", 1L, 1) }, merged.Select(s => (s.Host, s.Total, s.LastSeen.Day)));
        UsageHistory.Clear();
        Assert.Empty(UsageHistory.MergedSites());
    }

    [Fact]
    public void The_chosen_language_translates_and_is_kept()
    {
        var changes = 0;
        Action count = () => changes++;
        AppLanguage.Changed += count;
        try
        {
            AppLanguage.Load();
            // Setting the same language twice fires Changed only once.
            AppLanguage.Set(AppLanguage.Russian);
            AppLanguage.Set(AppLanguage.Russian);
            Assert.Equal(1, changes);
            Assert.Equal("Подключить", Loc.T("Connect"));
            // Loc.F translates the format string first and then fills in its arguments.
            Assert.Equal("2 ч 5 мин", Loc.F("{0}h {1}m", 2, 5));
            Assert.Equal("Сеанс", Loc.Usage_Session);
            // A key with no translation comes back unchanged.
            Assert.Equal("no entry", Loc.T("no entry"));
            Assert.Equal("ru", File.ReadAllText(Path.Combine(ConfigStore.DataDir, "language.txt")));
            // An unknown code falls back to System.
            AppLanguage.Set("klingon");
            Assert.Equal(AppLanguage.System, AppLanguage.Stored);
        }
        finally
        {
            // Restores System and unsubscribes so that later tests see the default language and no
            // stray handler.
            AppLanguage.Set(AppLanguage.System);
            AppLanguage.Changed -= count;
        }
    }
}

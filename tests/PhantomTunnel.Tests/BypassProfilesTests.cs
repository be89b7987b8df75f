/*
 * Tests BypassProfiles' pure logic: host cleanup, list parsing, export and import, sync message
 * building and reading, and the choice of which ready-made country list to offer. All inputs are
 * built in place, so nothing here touches the network or saved config.
 */
namespace PhantomTunnel.Tests;

public class BypassProfilesTests
{
    [Fact]
    public void Hosts_are_cleaned_and_lists_deduplicated()
    {
        // Host cleanup trims, drops the scheme, everything up to the last @, the port, path and
        // query, then lower-cases.
        Assert.Equal("example.com", BypassProfiles.Host(" HTTPS://user@a@Example.com:443/path?q "));
        // A leading wildcard label and a trailing dot are removed; a bare IPv6 address is returned
        // unchanged.
        Assert.Equal("example.com", BypassProfiles.Host("*.example.com."));
        Assert.Equal("::1", BypassProfiles.Host("::1"));
        // Lines and commas both separate entries; the URL form of a.com cleans to the same host
        // and is dropped as a duplicate, and blank lines vanish.
        Assert.Equal(new[] { "a.com", "b.com" }, BypassProfiles.ParseList("a.com\nhttp://a.com/x, b.com\r\n\n"));
    }

    [Fact]
    public void Export_then_import_round_trips_and_a_wrong_version_is_refused()
    {
        var profiles = new Dictionary<string, List<string>> { ["Россия"] = new() { "ozon.ru" }, ["b"] = new() };
        var text = BypassProfiles.Export(profiles);
        Assert.Contains("Россия", text);
        var into = new Dictionary<string, List<string>> { ["b"] = new() { "old.com" } };
        // Import returns the names it wrote. An existing profile is replaced, not merged, so "b"
        // loses "old.com" and becomes empty.
        Assert.Equal(new[] { "b", "Россия" }, BypassProfiles.Import(into, text).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "ozon.ru" }, into["Россия"]);
        Assert.Empty(into["b"]);
        // Text without the expected version, and JSON null, are refused with FormatException.
        Assert.Throws<FormatException>(() => BypassProfiles.Import(into, "{\"profiles\":[]}"));
        Assert.Throws<FormatException>(() => BypassProfiles.Import(into, "null"));
    }

    [Fact]
    public void Sync_answers_keep_the_newer_of_a_write_and_a_deletion()
    {
        var sent = BypassProfiles.SyncRequest(
            new() { ["a"] = new() { "x.com" } }, new(), new() { ["gone"] = 40, ["a"] = 5 });
        // The request is expected to carry a time of 1 for the live profile and no deletion stamp
        // for "a", which still exists.
        Assert.Contains("\"at\":1", sent);
        Assert.DoesNotContain("\"a\":{\"deleted_at\"", sent);
        // Reading the answer: "alive" was written at 50, after its deletion at 40, so it survives.
        // "tie" has both at 40 and counts as deleted. "apps" has only an apps column, so its
        // domains are empty and its time is 9.
        var (profiles, times, deleted) = BypassProfiles.FromSync(
            "{\"profiles\":{\"alive\":{\"domains\":{\"at\":50,\"values\":[\"y.com\"]},\"deleted_at\":40}," +
            "\"tie\":{\"domains\":{\"at\":40,\"values\":[]},\"deleted_at\":40}," +
            "\"apps\":{\"apps\":{\"at\":9,\"values\":[]}}}}");
        Assert.Equal(new[] { "y.com" }, profiles["alive"]);
        Assert.Equal(50, times["alive"]);
        Assert.Equal(40, deleted["tie"]);
        Assert.Empty(profiles["apps"]);
        Assert.Equal(9, times["apps"]);
        // With no base lists in the answer, bases is null; the country is trimmed and upper-cased.
        var (bases, country) = BypassProfiles.AnswerPlace("{\"country\":\" de \"}");
        Assert.Null(bases);
        Assert.Equal("DE", country);
        Assert.Empty(BypassProfiles.AnswerRole("{}").Suggested);
    }

    [Fact]
    public void Offers_switch_create_or_turn_off()
    {
        var bases = new List<BypassProfiles.BaseList>
        {
            new() { Name = "Russia", Country = "RU", Domains = new() { "a.ru", "b.ru" } },
            new() { Name = "Empty", Country = "KZ" },
        };
        var none = new Dictionary<string, long>();
        Assert.Equal(BypassProfiles.OfferKind.Switch,
            BypassProfiles.ComputeOffer(new[] { "RU", "russia" }, "", bases, "RU", none, 0)!.Kind);
        Assert.Equal("russia", BypassProfiles.ComputeOffer(new[] { "RU", "russia" }, "", bases, "RU", none, 0)!.Profile);
        // No offer when that profile is already active.
        Assert.Null(BypassProfiles.ComputeOffer(new[] { "russia" }, "russia", bases, "RU", none, 0));
        // No matching profile in RU gives an offer to create one from the base. The KZ base has no
        // domains, so nothing is offered there.
        Assert.Equal(BypassProfiles.OfferKind.CreateBase, BypassProfiles.ComputeOffer(new string[0], null, bases, "RU", none, 0)!.Kind);
        Assert.Null(BypassProfiles.ComputeOffer(new string[0], null, bases, "KZ", none, 0));
        // The active profile matches a base for another country than the current one, so the offer
        // is to turn it off.
        Assert.Equal(BypassProfiles.OfferKind.TurnOff, BypassProfiles.ComputeOffer(new[] { "Russia" }, "Russia", bases, "DE", none, 0)!.Kind);
        var dismissed = new Dictionary<string, long> { ["RU"] = 100 };
        // A dismissal for RU at time 100 blocks offers until exactly 100 + OfferPauseMs; one
        // millisecond before that still gives null.
        Assert.Null(BypassProfiles.ComputeOffer(new string[0], "", bases, "RU", dismissed, 100 + BypassProfiles.OfferPauseMs - 1));
        Assert.NotNull(BypassProfiles.ComputeOffer(new string[0], "", bases, "RU", dismissed, 100 + BypassProfiles.OfferPauseMs));
        // Without a known country there is never an offer.
        Assert.Null(BypassProfiles.ComputeOffer(new string[0], "", bases, "", none, 0));
    }

    [Fact]
    public void Base_items_count_what_the_target_profile_lacks()
    {
        var b = new BypassProfiles.BaseList { Name = "Russia", Country = "RU", Domains = new() { "a.ru", "B.ru" } };
        // With no matching profile, the item names the base and uses -1 to mean a new profile is
        // needed.
        Assert.Equal(("Russia", -1), BypassProfiles.BaseItem(new Dictionary<string, List<string>>(), null, b));
        // Profile "ru" has "A.ru", which matches "a.ru" without case, so only "B.ru" is missing
        // and the count is 1. A profile that already holds both gives null.
        Assert.Equal(("ru", 1), BypassProfiles.BaseItem(new Dictionary<string, List<string>> { ["ru"] = new() { "A.ru" } }, null, b));
        Assert.Null(BypassProfiles.BaseItem(new Dictionary<string, List<string>> { ["Russia"] = new() { "a.ru", "b.ru" } }, null, b));
        // When several profiles could take the base, the active one is the target.
        Assert.Equal("ru", BypassProfiles.BaseTarget(new[] { "Russia", "ru" }, "ru", b));
        // A profile named like a base takes that base's country; otherwise the name itself is
        // upper-cased, and an empty name falls back to the given country.
        Assert.Equal("RU", BypassProfiles.ListCountry("Russia", new[] { b }, "DE"));
        Assert.Equal("KZ", BypassProfiles.ListCountry("kz", new[] { b }, "DE"));
        Assert.Equal("DE", BypassProfiles.ListCountry("", new[] { b }, "DE"));
    }
}

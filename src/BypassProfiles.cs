using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PhantomTunnel;

// Pure helpers for bypass profiles: naming, parsing, export, import and sync bodies. No I/O, no state.
public static class BypassProfiles {
    public const int FileVersion = 1;

    // How long a dismissed offer stays away for its country.
    public const long OfferPauseMs = 7L * 24 * 3600 * 1000;

    public static List<string> Names(Dictionary<string, List<string>> profiles) =>
        profiles.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

    // Split and normalise. Wildcard entries are the user's choice, left alone.
    public static List<string> ParseList(string? text) =>
        (text ?? "").Split(new[] { '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Host).Where(h => h.Length > 0).Distinct().ToList();

    // The bare host of one pasted line: drops anything typed after it or attached to it (scheme, path, credentials, port) so the same site spelled three ways collapses to one entry.
    public static string Host(string raw) {
        var h = raw.Trim().ToLowerInvariant();
        var scheme = h.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) h = h[(scheme + 3)..];
        var end = h.IndexOfAny(['/', '?', '#']); // also ends a domain[:port]/path pasted whole
        if (end >= 0) h = h[..end];
        // The last '@' is used, so a credential that itself contains '@' still leaves only the
        // host.
        var at = h.LastIndexOf('@');
        if (at >= 0) h = h[(at + 1)..];
        var colon = h.LastIndexOf(':');
        // "example.com:443" loses its port, while "::1" has several colons and stays as typed.
        if (colon >= 0 && h.IndexOf(':') == colon) h = h[..colon]; // one colon only; bare IPv6 is left whole
        // A leading "*." is dropped, so "*.example.com" and "example.com" end up as one entry.
        if (h.StartsWith("*.", StringComparison.Ordinal)) h = h[2..];
        // A trailing root dot is removed, so "example.com." matches "example.com".
        return h.TrimEnd('.');
    }

    // Export as JSON.
    public static string Export(Dictionary<string, List<string>> profiles) {
        var payload = new ProfileFile {
            Version = FileVersion,
            Profiles = Names(profiles)
                .Select(n => new ProfileEntry { Name = n, Domains = profiles[n] })
                .ToList()
        };
        // Relaxed escaping keeps non-ASCII names readable in the file. Null domain or app lists
        // are left out.
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }

    // Add the file's lists to the saved ones. A profile without a name is skipped; same names overwrite.
    public static List<string> Import(Dictionary<string, List<string>> profiles, string json) {
        // A file holding just "null" becomes a FormatException. Malformed JSON throws from the
        // deserializer itself.
        var file = JsonSerializer.Deserialize<ProfileFile>(json)
                   ?? throw new FormatException("not a profiles file");
        // A file without the version field reads as 0 and is rejected.
        if (file.Version != FileVersion)
            throw new FormatException($"profiles file version {file.Version} is not supported");
        var imported = new List<string>();
        foreach (var entry in file.Profiles ?? []) {
            var name = (entry.Name ?? "").Trim();
            if (name.Length == 0) continue;
            // This applies the same cleaning as ParseList. An existing profile with this name is
            // replaced whole, not merged.
            profiles[name] = (entry.Domains ?? []).Select(Host).Where(h => h.Length > 0).Distinct().ToList();
            imported.Add(name);
        }
        return imported;
    }

    public static long NowMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // What a device sends: per name the domain list with its write time, and the deletion stamps of profiles no longer here.
    public static string SyncRequest(
        Dictionary<string, List<string>> profiles, Dictionary<string, long> times,
        Dictionary<string, long> deleted) {
        var body = new SyncBody();
        // A profile with no recorded time goes out with at 1, not 0, so it still counts as alive
        // under Alive (1 > 0) when it has no deletion stamp.
        foreach (var (name, domains) in profiles)
            body.Profiles[name] = new SyncProfile {
                Domains = new SyncField { Values = domains.ToList(), At = times.TryGetValue(name, out var t) ? t : 1 }
            };
        foreach (var (name, at) in deleted)
            if (!body.Profiles.ContainsKey(name)) body.Profiles[name] = new SyncProfile { DeletedAt = at };
        // The text follows the dictionaries' enumeration order. Apply compares these strings
        // directly.
        return JsonSerializer.Serialize(body, SyncJson);
    }

    // What the server answered; a profile whose newest write outranks its deletion stamp is alive, the rest surface by their deletion stamp.
    public static (Dictionary<string, List<string>> Profiles, Dictionary<string, long> Times,
        Dictionary<string, long> Deleted) FromSync(string json) {
        // A JSON "null" answer gives an empty body, so all three results are empty.
        var body = JsonSerializer.Deserialize<SyncBody>(json) ?? new SyncBody();
        var profiles = new Dictionary<string, List<string>>();
        var times = new Dictionary<string, long>();
        var deleted = new Dictionary<string, long>();
        foreach (var (name, profile) in body.Profiles) {
            if (profile.Alive) {
                profiles[name] = profile.Domains?.Values ?? [];
                // When only apps were written, the profile's time falls back to that app write.
                times[name] = profile.Domains?.At ?? profile.LastWrite;
            } else if (profile.DeletedAt is { } at) {
                deleted[name] = at;
            }
        }
        return (profiles, times, deleted);
    }

    static readonly JsonSerializerOptions SyncJson = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public sealed class SyncField {
        [JsonPropertyName("at")] public long At { get; set; }
        [JsonPropertyName("values")] public List<string> Values { get; set; } = [];
    }

    public sealed class SyncProfile {
        [JsonPropertyName("domains")] public SyncField? Domains { get; set; }
        [JsonPropertyName("apps")] public SyncField? Apps { get; set; }
        [JsonPropertyName("deleted_at")] public long? DeletedAt { get; set; }

        /// <summary>
        /// Apps writes count toward recency even though this client never reads their values.
        /// </summary>
        [JsonIgnore] public long LastWrite => Math.Max(Domains?.At ?? 0, Apps?.At ?? 0);

        /// <summary>
        /// The comparison is strict. Domains written at 50 with deleted_at 40 is alive, but equal
        /// stamps read as deleted.
        /// </summary>
        [JsonIgnore] public bool Alive => LastWrite > (DeletedAt ?? 0);
    }

    sealed class SyncBody {
        [JsonPropertyName("profiles")] public Dictionary<string, SyncProfile> Profiles { get; set; } = [];
    }

    // One permission list the account offers.
    public sealed class BaseList {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("country")] public string Country { get; set; } = "";
        [JsonPropertyName("domains")] public List<string> Domains { get; set; } = [];
        [JsonPropertyName("apps")] public List<string>? Apps { get; set; }
    }

    // The account extras an answer may carry.
    sealed class AnswerExtras {
        [JsonPropertyName("base")] public List<BaseList>? Base { get; set; }
        [JsonPropertyName("country")] public string? Country { get; set; }
        [JsonPropertyName("canEditBase")] public bool CanEditBase { get; set; }
        [JsonPropertyName("suggested")] public Dictionary<string, Dictionary<string, List<string>>>? Suggested { get; set; }
    }

    // The account's permission lists and the placed country; null lists mean the answer carried none.
    public static (List<BaseList>? Bases, string Country) AnswerPlace(string json) {
        var a = JsonSerializer.Deserialize<AnswerExtras>(json) ?? new AnswerExtras();
        // "  de " becomes "DE". A missing country gives "", which means unplaced.
        return (a.Base, (a.Country ?? "").Trim().ToUpperInvariant());
    }

    // Whether the account may edit the lists, and the lists suggested to it; none suggested gives an empty set.
    public static (bool CanEditBase, Dictionary<string, Dictionary<string, List<string>>> Suggested)
        AnswerRole(string json) {
        var a = JsonSerializer.Deserialize<AnswerExtras>(json) ?? new AnswerExtras();
        return (a.CanEditBase, a.Suggested ?? new Dictionary<string, Dictionary<string, List<string>>>());
    }

    // Which country this device's list is for: the active profile's base, a two-letter profile name, else the placed country.
    public static string ListCountry(string? active, IReadOnlyList<BaseList> bases, string country) {
        if (!string.IsNullOrEmpty(active)) {
            var activeBase = bases.FirstOrDefault(x =>
                string.Equals(x.Name, active, StringComparison.OrdinalIgnoreCase));
            if (activeBase is not null) return activeBase.Country;
            // A whole-country list names that country itself; no base needed.
            if (active.Length == 2 && active.All(char.IsLetter)) return active.ToUpperInvariant();
        }
        return country;
    }

    // What to offer for the placed country: switch to a matching profile, create one from the account's base, or turn off another country's list.
    public static Offer? ComputeOffer(IEnumerable<string> profileNames, string? active,
        List<BaseList> bases, string country, Dictionary<string, long> dismissed, long now) {
        if (string.IsNullOrEmpty(country)) return null; // the ? flag: not placed
        // OfferPauseMs is seven days, 604,800,000 ms. The offer returns once exactly that much
        // time has passed, since the check is strict.
        if (dismissed.TryGetValue(country, out var at) && now - at < OfferPauseMs) return null; // dismissed for this country recently
        var names = profileNames.ToList();
        // This comparison is ordinal and case-sensitive. It relies on AnswerPlace having
        // upper-cased the country.
        var baseName = bases.FirstOrDefault(b => b.Country == country)?.Name;
        // A profile named after the base wins over one named after the country.
        var target = names.FirstOrDefault(n => baseName is not null && string.Equals(n, baseName, StringComparison.OrdinalIgnoreCase))
                     ?? names.FirstOrDefault(n => string.Equals(n, country, StringComparison.OrdinalIgnoreCase));
        if (target is not null) return target == active ? null : new Offer(OfferKind.Switch, country, target, null);
        // A base with no domains is never offered for creation.
        var def = bases.FirstOrDefault(x => x.Country == country && x.Domains.Count > 0);
        if (def is not null) return new Offer(OfferKind.CreateBase, country, def.Name, def);
        // No base: is this device stuck on another country's list?
        if (!string.IsNullOrEmpty(active)) {
            var activeCountry = bases.FirstOrDefault(x =>
                    string.Equals(x.Name, active, StringComparison.OrdinalIgnoreCase))?.Country
                ?? (active.Length == 2 && active.All(char.IsLetter) ? active.ToUpperInvariant() : null);
            // Turn-off is offered only when the active list is known to belong to a different
            // country.
            if (activeCountry is not null && activeCountry != country)
                return new Offer(OfferKind.TurnOff, country, active, null);
        }
        return null;
    }

    // How many of a base's domains the profile it maps to lacks: -1 when that profile does not exist yet, null when it lacks none.
    public static (string Name, int Count)? BaseItem(
        IReadOnlyDictionary<string, List<string>> profiles, string? active, BaseList b) {
        var target = BaseTarget(profiles.Keys.ToList(), active, b);
        if (!profiles.TryGetValue(target, out var values)) return (target, -1);
        var mine = new HashSet<string>(values.Select(Host));
        // Example: a base of [a.com, b.com] against a profile of [A.com] gives 1. A duplicate in
        // the base counts each time.
        var added = b.Domains.Select(Host).Count(h => h.Length > 0 && !mine.Contains(h));
        return added == 0 ? null : (target, added);
    }

    public static string BaseTarget(IReadOnlyList<string> names, string? active, BaseList b) {
        // The active profile is preferred whenever it matches the base by name or country.
        // Otherwise the lookup tries name, then country, then falls back to the base name, which
        // may not exist yet.
        if (!string.IsNullOrEmpty(active) && names.Contains(active) && (NameMatches(active, b.Name) || NameMatches(active, b.Country)))
            return active;
        return names.FirstOrDefault(n => NameMatches(n, b.Name))
               ?? names.FirstOrDefault(n => NameMatches(n, b.Country))
               ?? b.Name;
    }

    internal static bool NameMatches(string n, string what) =>
        string.Equals(n, what, StringComparison.OrdinalIgnoreCase);

    public enum OfferKind { Switch, CreateBase, TurnOff }

    // Profile is the profile the offer acts on; Base the account's list for a create.
    public sealed record Offer(OfferKind Kind, string Country, string Profile, BaseList? Base);

    sealed class ProfileFile {
        [JsonPropertyName("phantom_bypass_profiles")] public int Version { get; set; }
        [JsonPropertyName("profiles")] public List<ProfileEntry>? Profiles { get; set; }
    }

    sealed class ProfileEntry {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("domains")] public List<string>? Domains { get; set; }
        [JsonPropertyName("apps")] public List<string>? Apps { get; set; }
    }
}

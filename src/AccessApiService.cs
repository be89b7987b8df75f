/*
 * Wraps the node's per-user /access/ HTTP routes and turns their JSON replies into small init-only
 * records. Every network call goes through RequestAsync. It builds the absolute URL, attaches the
 * bearer token and device-signature header, and turns error status codes into AdminException
 * messages before parsing the body. Quote and its SKU catalog come from a "share" block and drive
 * the sharing sheet's text, with a built-in free catalog when the server sends none. Checkout
 * creation and polling share one parser. PayPending keeps the single outstanding checkout on disk,
 * tagged with CheckoutKey so it is offered again only for the same purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace PhantomTunnel;

/// <summary>Per-user device-key auth and invites. <c>baseUrl</c> is the node origin; routes live under /access/.</summary>
public static class AccessApiService
{
    /// <summary>
    /// One purchasable time pack; PriceMinor is in minor currency units (cents), so 0 or less means
    /// the pack costs nothing.
    /// </summary>
    public sealed class Sku
    {
        public string Id { get; init; } = "day";
        public int Days { get; init; } = 1;
        public long PriceMinor { get; init; }
        /// <summary>
        /// The display title is chosen from Id alone: "week" and "month" get their own text and any
        /// other id, including server-defined ones, reads "1 day".
        /// </summary>
        public string Title => Id switch { "week" => "7 days", "month" => "30 days", _ => "1 day" };
        /// <summary>
        /// Free packs show only the title; priced ones append the formatted amount, e.g. a "week"
        /// pack at 500 in EUR reads "7 days — 5.00 EUR".
        /// </summary>
        public string Label(string currency) => PriceMinor <= 0 ? Title : $"{Title} — {Quote.FormatMinor(PriceMinor, currency)}";
    }

    /// <summary>
    /// Sharing terms from the server's "share" block: whether sharing is allowed, the wallet
    /// balance and currency, the pack list and how long the user's own access runs.
    /// </summary>
    public sealed class Quote
    {
        public bool CanShare { get; init; }
        public string Currency { get; init; } = "EUR";
        public long BalanceMinor { get; init; }
        public bool WalletReady { get; init; }
        public IReadOnlyList<Sku> Skus { get; init; } = DefaultSkus;
        public string ValidUntil { get; init; } = "";

        /// <summary>Server-provided SKUs take **priority**; the client list is only a fallback when the server sent none.</summary>
        public IReadOnlyList<Sku> Catalog => Skus.Count > 0 ? Skus : DefaultSkus;
        /// <summary>
        /// True when every pack in the effective catalog costs 0 or less, which holds for the
        /// built-in defaults because they carry no price.
        /// </summary>
        public bool IsFree => Catalog.All(s => s.PriceMinor <= 0);

        /// <summary>SKU the sheet currently shows. Unknown ids fall back to the first pack.</summary>
        public Sku Find(string id) => Catalog.FirstOrDefault(s => s.Id == id) ?? Catalog[0];

        /// <summary>
        /// A reply without a "share" object yields a default Quote: sharing off, EUR, zero balance,
        /// the free default packs and an empty ValidUntil.
        /// </summary>
        public static Quote Parse(JsonNode? json)
        {
            var share = json?["share"] as JsonObject;
            if (share == null) return new Quote();
            return new Quote
            {
                CanShare = share["can_share"]?.GetValue<bool>() ?? false,
                Currency = string.IsNullOrWhiteSpace(share["currency"]?.GetValue<string>()) ? "EUR" : share["currency"]!.GetValue<string>(),
                BalanceMinor = LongVal(share["balance_minor"]),
                WalletReady = share["wallet_ready"]?.GetValue<bool>() ?? false,
                Skus = ParseSkus(share["skus"] as JsonArray),
                ValidUntil = share["valid_until"]?.GetValue<string>() ?? "",
            };
        }

        /// <summary>
        /// Checks run in a fixed order: no sign-in comes first, then paying from remaining time,
        /// then a free server, then the wallet price with balance. Paying from "entitlement" with
        /// an empty ValidUntil (no time limit) skips the time message and falls through to the free
        /// or wallet text.
        /// </summary>
        public string Label(bool hasToken, string skuId, string payFrom = "wallet")
        {
            if (!hasToken) return Loc.T("Sign in with an account to share access.");
            if (payFrom == "entitlement" && !string.IsNullOrEmpty(ValidUntil))
                return Loc.F("This invite will take {0} from your remaining VPN. Unused QR is restored.", Find(skuId).Title);
            if (IsFree) return Loc.T("Sharing is free on this server.");
            // Example: a 500-minor pack with a 1250-minor balance in EUR fills the text with "5.00
            // EUR" and "12.50 EUR".
            return Loc.F("This invite will hold {0}. Balance: {1}. Unused QR is refunded.", FormatMinor(Find(skuId).PriceMinor, Currency), FormatMinor(BalanceMinor, Currency));
        }

        /// <summary>Remaining VPN time ("Your VPN until {0}."). Empty validUntil means unlimited.</summary>
        public string EntitlementLabel()
        {
            // An empty ValidUntil is read as no expiry, matching the empty default that Parse uses
            // when the server omits valid_until.
            if (string.IsNullOrEmpty(ValidUntil)) return Loc.T("Your VPN has no time limit.");
            return Loc.F("Your VPN until {0}.", FormatUntil(ValidUntil));
        }

        /// <summary>ISO date → local short date/time, or the raw string when it won't parse.</summary>
        public static string FormatUntil(string iso)
        {
            // Parsing uses the current culture; on success the instant is shown in local time with
            // the short "g" pattern, otherwise the server text is shown unchanged.
            if (System.DateTimeOffset.TryParse(iso, out var d)) return d.ToLocalTime().ToString("g");
            return iso;
        }

        /// <summary>
        /// Divides by 100 and keeps two decimals, using the current culture's decimal separator:
        /// 1999 with "EUR" gives "19.99 EUR".
        /// </summary>
        public static string FormatMinor(long minor, string currency) => $"{minor / 100.0:0.00} {currency}";

        /// <summary>Empty/missing array → defaults; an entry with a blank id is dropped rather than shown as a broken row.</summary>
        private static IReadOnlyList<Sku> ParseSkus(JsonArray? arr)
        {
            // Ids are trimmed and lower-cased so " Week " matches the "week" title. Entries that
            // are not objects or lack an id are skipped. If nothing survives, the defaults are
            // used rather than an empty sheet.
            if (arr == null || arr.Count == 0) return DefaultSkus;
            var list = new List<Sku>();
            foreach (var n in arr)
            {
                if (n is not JsonObject o) continue;
                var id = o["id"]?.GetValue<string>()?.Trim().ToLowerInvariant();
                if (string.IsNullOrEmpty(id)) continue;
                list.Add(new Sku { Id = id, Days = IntVal(o["days"], 1), PriceMinor = LongVal(o["price_minor"]) });
            }
            return list.Count > 0 ? list : DefaultSkus;
        }
        /// <summary>
        /// Reads an integer leniently: a whole number is returned as is, a fractional one such as
        /// 7.9 is truncated to 7, and anything unreadable as int or double, or missing, gives the
        /// fallback.
        /// </summary>
        private static int IntVal(JsonNode? n, int fallback)
        {
            if (n == null) return fallback;
            try { return n.GetValue<int>(); } catch { }
            try { return (int)n.GetValue<double>(); } catch { return fallback; }
        }
        /// <summary>
        /// Same lenient read as IntVal for long values, with 0 as the fallback for missing or
        /// unreadable nodes.
        /// </summary>
        private static long LongVal(JsonNode? n)
        {
            if (n == null) return 0;
            try { return n.GetValue<long>(); } catch { }
            try { return (long)n.GetValue<double>(); } catch { return 0; }
        }

        /// <summary>Defaults when the server hasn't answered or runs an older build (free catalog).</summary>
        public static IReadOnlyList<Sku> DefaultSkus { get; } = new[]
        {
            new Sku { Id = "day", Days = 1 },
            new Sku { Id = "week", Days = 7 },
            new Sku { Id = "month", Days = 30 },
        };
    }

    /// <summary>
    /// Asks the server to create an invite that grants the chosen pack to someone else. The
    /// networkId key is sent only when non-empty. The reply must be a JSON object, parsed by
    /// ParseInvite.
    /// </summary>
    public static Task<AdminApiService.Invite> CreateInviteAsync(string baseUrl, string token, string name, string sku, string payFrom = "wallet", string networkId = "")
    {
        var body = new JsonObject { ["name"] = name, ["sku"] = sku, ["payFrom"] = payFrom };
        if (!string.IsNullOrEmpty(networkId)) body["networkId"] = networkId;
        return RequestInviteAsync(baseUrl, "/access/invites", HttpMethod.Post, token, body);
    }

    /// <summary>What <c>POST /access/self</c> bought — the user's own access.</summary>
    public sealed class SelfPurchase
    {
        public string Sku { get; init; } = "";
        public int Days { get; init; }
        public string ValidUntil { get; init; } = "";
        public long PriceMinor { get; init; }
        public string Currency { get; init; } = "";
    }

    /// <summary>Extend *my own* access by a pack:
    /// <code>POST /access/self {sku}</code>
    /// 402 insufficient_entitlement / 409 unlimited stay strings.</summary>
    public static async Task<SelfPurchase> ExtendSelfAsync(string baseUrl, string token, string sku)
    {
        // This route always pays from the wallet. A non-object or empty reply becomes "unexpected
        // response". Missing reply fields fall back to empty strings and zeros.
        var body = new JsonObject { ["sku"] = sku, ["payFrom"] = "wallet" };
        var json = (await RequestAsync(baseUrl, "/access/self", HttpMethod.Post, token, body)) as JsonObject
            ?? throw new AdminApiService.AdminException("unexpected response");
        return new SelfPurchase
        {
            Sku = json["sku"]?.GetValue<string>() ?? "",
            Days = NodeInt(json["days"], 0),
            ValidUntil = json["validUntil"]?.GetValue<string>() ?? "",
            PriceMinor = NodeLong(json["priceMinor"]),
            Currency = json["currency"]?.GetValue<string>() ?? "",
        };
    }

    /// <summary>Country a payment method may be offered for, normalized from the current region.</summary>
    public static string PayCountry()
    {
        // Any failure reading the current region, for example when no region is available, falls
        // back to "EE".
        try { return NormalizePayCountry(System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName); }
        catch { return "EE"; }
    }

    // Only these markets are kept; anything else resolves to the EE default.
    public static string NormalizePayCountry(string? country)
    {
        // Case and surrounding spaces are ignored, so " lv " gives "LV". Null, empty or unlisted
        // codes all give "EE".
        var c = (country ?? "").Trim().ToUpperInvariant();
        return c is "EE" or "LV" or "LT" or "FI" or "PL" ? c : "EE";
    }

    /// <summary>Stable key for what a pending checkout belongs to: a timed pack ("time") or the wallet top-up.</summary>
    public static string CheckoutKey(bool buyTime, string sku, long amountMinor, string method, string bankCode)
    {
        // The bank code only counts when the method is "bank". Examples: (time, "week", bank, "X")
        // gives "time|week|0|bank|X", and a wallet top-up of 1000 by "Card" gives
        // "wallet||1000|card|". The amount is fixed at 0 for time packs, so it never splits their
        // keys.
        var m = (method ?? "").Trim().ToLowerInvariant();
        var b = m == "bank" ? (bankCode ?? "").Trim() : "";
        return buyTime ? $"time|{sku}|0|{m}|{b}" : $"wallet||{amountMinor}|{m}|{b}";
    }

    /// <summary>One payment method offered by the server. *presets* is the wallet top-up amounts.</summary>
    public sealed class PayMethod
    {
        /// <summary>
        /// Id is trimmed and never empty once parsed; Title falls back to Id when the server sends
        /// none.
        /// </summary>
        public string Id { get; init; } = "";
        public string Kind { get; init; } = "";
        public string Title { get; init; } = "";
        public string BankCode { get; init; } = "";
    }
    public sealed class PayCatalog
    {
        public string Currency { get; init; } = "EUR";
        /// <summary>
        /// The 500/1000/2000 presets are the same fallback ListPayMethodsAsync uses when the server
        /// lists none.
        /// </summary>
        public IReadOnlyList<long> TopupPresetsMinor { get; init; } = new[] { 500L, 1000L, 2000L };
        public IReadOnlyList<PayMethod> Methods { get; init; } = Array.Empty<PayMethod>();
    }

    /// <summary>GET /access/pay-methods — the backend owns which payment methods to offer and which wallet
    /// top-up amounts to suggest. The normalized current-region country is sent along.</summary>
    public static async Task<PayCatalog> ListPayMethodsAsync(string baseUrl, string token)
    {
        // The country is escaped before going into the query string, although NormalizePayCountry
        // only yields two-letter codes.
        var c = System.Uri.EscapeDataString(PayCountry());
        var json = (await RequestAsync(baseUrl, $"/access/pay-methods?country={c}", HttpMethod.Get, token)) as JsonObject;
        // An empty or non-object reply yields the default catalog: EUR, the three presets and no
        // methods, so the UI has nothing to offer.
        if (json == null) return new PayCatalog();
        var methods = new List<PayMethod>();
        if (json["methods"] is JsonArray arr)
            foreach (var node in arr)
            {
                if (node is not JsonObject o) continue;
                var id = o["id"]?.GetValue<string>()?.Trim() ?? "";
                // Methods with a missing or blank id are dropped so every offered method can be
                // referenced.
                if (id.Length == 0) continue;
                methods.Add(new PayMethod
                {
                    Id = id,
                    Kind = o["kind"]?.GetValue<string>() ?? "",
                    Title = o["title"]?.GetValue<string>() ?? id,
                    BankCode = o["bankCode"]?.GetValue<string>() ?? "",
                });
            }
        var presets = new List<long>();
        if (json["topupPresetsMinor"] is JsonArray pre)
            foreach (var n in pre)
                presets.Add(NodeLong(n));
        return new PayCatalog
        {
            Currency = string.IsNullOrWhiteSpace(json["currency"]?.GetValue<string>()) ? "EUR" : json["currency"]!.GetValue<string>(),
            TopupPresetsMinor = presets.Count > 0 ? presets : new List<long> { 500, 1000, 2000 },
            Methods = methods,
        };
    }

    /// <summary>Start a checkout for a timed pack.</summary>
    public static Task<CheckoutSession> CreateCheckoutAsync(string baseUrl, string token, string sku)
        => CreateCheckoutAsync(baseUrl, token, "time", sku, null, "", "");
    /// <summary>intent=time with sku, or intent=wallet with amountMinor, optional method/bankCode.</summary>
    public static async Task<CheckoutSession> CreateCheckoutAsync(string baseUrl, string token,
        string intent, string sku, long? amountMinor, string method, string bankCode)
    {
        // The return URL is fixed for every checkout. The optional fields below are added only
        // when set, so a time-pack checkout sends no amountMinor, method or bankCode.
        var body = new JsonObject { ["intent"] = intent, ["returnUrl"] = "phantomtunnel://pay" };
        if (!string.IsNullOrEmpty(sku)) body["sku"] = sku;
        if (amountMinor is { } a) body["amountMinor"] = a;
        if (!string.IsNullOrEmpty(method)) body["method"] = method;
        if (!string.IsNullOrEmpty(bankCode)) body["bankCode"] = bankCode;
        var json = (await RequestAsync(baseUrl, "/access/checkout", HttpMethod.Post, token, body)) as JsonObject;
        return ParseCheckout(json);
    }

    /// <summary>GET /access/checkout/{merchant_ref} — current state of a checkout. <c>applied</c> = time granted,
    /// <c>paid</c> = paid, <c>failed</c> = did not settle.</summary>
    public static async Task<CheckoutSession> GetCheckoutAsync(string baseUrl, string token, string merchantRef)
    {
        // The ref is escaped so characters such as "/" stay inside one path segment.
        var json = (await RequestAsync(baseUrl, $"/access/checkout/{Uri.EscapeDataString(merchantRef)}", HttpMethod.Get, token)) as JsonObject;
        return ParseCheckout(json);
    }

    /// <summary>
    /// Shared by create and poll. A null object (empty or non-object reply) throws, and each
    /// missing field falls back to "" or false.
    /// </summary>
    private static CheckoutSession ParseCheckout(JsonObject? json) => json == null
        ? throw new AdminApiService.AdminException("unexpected response")
        : new CheckoutSession
        {
            MerchantRef = json["merchantRef"]?.GetValue<string>() ?? "",
            CheckoutUrl = json["checkoutUrl"]?.GetValue<string>() ?? "",
            Status = json["status"]?.GetValue<string>() ?? "",
            Paid = json["paid"]?.GetValue<bool>() ?? false,
            Applied = json["applied"]?.GetValue<bool>() ?? false,
            Failed = json["failed"]?.GetValue<bool>() ?? false,
            Sku = json["sku"]?.GetValue<string>() ?? "",
            Intent = json["intent"]?.GetValue<string>() ?? "",
            ValidUntil = json["validUntil"]?.GetValue<string>() ?? "",
        };

    /// <summary>
    /// Mirrors Quote.IntVal for the top-level parsers, with the same truncation and fallback rules.
    /// </summary>
    private static int NodeInt(JsonNode? n, int fallback)
    {
        if (n == null) return fallback;
        try { return n.GetValue<int>(); } catch { }
        try { return (int)n.GetValue<double>(); } catch { return fallback; }
    }

    /// <summary>
    /// Mirrors Quote.LongVal: missing or unreadable values give 0.
    /// </summary>
    private static long NodeLong(JsonNode? n)
    {
        if (n == null) return 0;
        try { return n.GetValue<long>(); } catch { }
        try { return (long)n.GetValue<double>(); } catch { return 0; }
    }

    /// <summary>Result of creating or polling a checkout.</summary>
    public sealed class CheckoutSession
    {
        public string MerchantRef { get; init; } = "";
        public string CheckoutUrl { get; init; } = "";
        public string Status { get; init; } = "";
        public bool Paid { get; init; }
        public bool Applied { get; init; }
        public bool Failed { get; init; }
        /// <summary>Timed packs only; empty for wallet top-ups.</summary>
        public string Sku { get; init; } = "";
        /// <summary>"time" | "wallet" | "" from the backend.</summary>
        public string Intent { get; init; } = "";
        public string ValidUntil { get; init; } = "";
    }

    /// <summary>The pending checkout (ref, pay URL and key), persisted in the app data folder across restarts.</summary>
    internal static class PayPending
    {
        /// <summary>
        /// The file lives under the roaming application-data folder in a PhantomTunnel subfolder,
        /// so it survives app restarts.
        /// </summary>
        private static readonly string FilePath = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "PhantomTunnel", "pay-pending.json");

        public static string Ref { get; private set; } = "";
        public static string Url { get; private set; } = "";
        /// <summary>Checkout identity from <see cref="AccessApiService.CheckoutKey"/> when the pay URL was created.
        /// A persisted ref is never offered to a different amount/method pair.</summary>
        public static string Key { get; private set; } = "";

        /// <summary>
        /// The file is read once, on first use of the class, so Ref, Url and Key already reflect
        /// disk before any caller reads them.
        /// </summary>
        static PayPending() => Load();

        /// <summary>
        /// An empty Ref never matches, even when the keys are equal, so a cleared record is never
        /// reused.
        /// </summary>
        public static bool Matches(string key) => Ref.Length > 0 && Key == key;

        /// <summary>
        /// Memory is updated before the write, so if Save fails silently the values still hold for
        /// this run but are lost on restart.
        /// </summary>
        public static void Set(string merchantRef, string url, string key)
        {
            Ref = merchantRef; Url = url; Key = key;
            Save();
        }

        /// <summary>
        /// Resets all three values together and writes the empty record, so a later Load also sees
        /// nothing pending.
        /// </summary>
        public static void Clear()
        {
            Ref = "";
            Url = "";
            Key = "";
            Save();
        }

        /// <summary>
        /// A missing file, unreadable text or non-object JSON leaves the empty defaults. All
        /// exceptions are swallowed so a damaged file cannot stop the class from loading.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (!System.IO.File.Exists(FilePath)) return;
                if (JsonNode.Parse(System.IO.File.ReadAllText(FilePath)) is not JsonObject j) return;
                Ref = j["ref"]?.GetValue<string>() ?? "";
                Url = j["url"]?.GetValue<string>() ?? "";
                Key = j["key"]?.GetValue<string>() ?? "";
            }
            catch { }
        }

        private static void Save()
        {
            try
            {
                // Creates the PhantomTunnel folder when absent before the first write. Any I/O
                // error is ignored.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                var j = new JsonObject { ["ref"] = Ref, ["url"] = Url, ["key"] = Key };
                System.IO.File.WriteAllText(FilePath, j.ToJsonString());
            }
            catch { }
        }
    }

    /// <summary>
    /// A reply that is not a JSON array, including an empty body, gives an empty list; non-object
    /// entries are skipped.
    /// </summary>
    public static async Task<List<AdminApiService.Invite>> ListInvitesAsync(string baseUrl, string token)
    {
        var json = await RequestAsync(baseUrl, "/access/invites", HttpMethod.Get, token);
        var list = new List<AdminApiService.Invite>();
        if (json is not JsonArray arr) return list;
        foreach (var node in arr)
            if (node is JsonObject o) list.Add(ParseInvite(o));
        return list;
    }

    /// <summary>
    /// A 404 reply surfaces as "Already gone" through RequestAsync, so the caller can tell an
    /// invite that was already removed.
    /// </summary>
    public static Task CancelInviteAsync(string baseUrl, string token, string inviteToken)
        => RequestAsync(baseUrl, "/access/invites/" + Uri.EscapeDataString(inviteToken), HttpMethod.Delete, token);

    /// <summary>Devices that authorised against *this node* — a server-operator view (the per-user operation is <see cref="ListMyDevicesAsync"/>).</summary>
    public static async Task<List<AdminApiService.AuthorizedKey>> ListDevicesAsync(string baseUrl, string token)
    {
        // Missing fields read as empty strings, except a missing expiresAt, which reads "never".
        var json = await RequestAsync(baseUrl, "/access/devices", HttpMethod.Get, token);
        var list = new List<AdminApiService.AuthorizedKey>();
        if (json is not JsonArray arr) return list;
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            list.Add(new AdminApiService.AuthorizedKey
            {
                PubKey = o["pubKey"]?.GetValue<string>() ?? "",
                Name = o["name"]?.GetValue<string>() ?? "",
                ExpiresAt = o["expiresAt"]?.GetValue<string>() ?? "never",
            });
        }
        return list;
    }

    /// <summary>Every device tied to this account.</summary>
    public sealed class OwnDevice
    {
        public string Key { get; init; } = "";
        public string Address { get; init; } = "";
        public DateTimeOffset? LastSeen { get; init; }
        public bool Revoked { get; init; }
        public bool Online { get; init; }
    }

    /// <summary>
    /// Same list rules as ListDevicesAsync: a non-array reply gives an empty list and non-object
    /// entries are skipped.
    /// </summary>
    public static async Task<List<OwnDevice>> ListMyDevicesAsync(string baseUrl, string token)
    {
        var json = await RequestAsync(baseUrl, "/access/my-devices", HttpMethod.Get, token);
        var list = new List<OwnDevice>();
        if (json is not JsonArray arr) return list;
        foreach (var node in arr)
        {
            if (node is not JsonObject o) continue;
            // lastSeen is parsed with the invariant culture, and a time without an offset is taken
            // as UTC. A missing or unparseable value leaves LastSeen null.
            DateTimeOffset? seen = DateTimeOffset.TryParse(o["lastSeen"]?.GetValue<string>(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
            list.Add(new OwnDevice
            {
                Key = o["key"]?.GetValue<string>() ?? "",
                Address = o["address"]?.GetValue<string>() ?? "",
                LastSeen = seen,
                Revoked = o["revoked"]?.GetValue<bool>() ?? false,
                Online = o["online"]?.GetValue<bool>() ?? false,
            });
        }
        return list;
    }

    public static Task RevokeDeviceAsync(string baseUrl, string token, string pubKey)
        => RequestAsync(baseUrl, "/access/devices/" + Uri.EscapeDataString(pubKey), HttpMethod.Delete, token);

    /// <summary>
    /// Used for routes that must return one invite object; an empty or non-object reply becomes
    /// "unexpected response".
    /// </summary>
    private static async Task<AdminApiService.Invite> RequestInviteAsync(string baseUrl, string path, HttpMethod method, string token, JsonObject? body = null)
    {
        var json = await RequestAsync(baseUrl, path, method, token, body) as JsonObject ?? throw new AdminApiService.AdminException("unexpected response");
        return ParseInvite(json);
    }

    /// <summary>
    /// grantHours is read as a double so fractional hours survive; missing fields read as "" or 0.
    /// </summary>
    private static AdminApiService.Invite ParseInvite(JsonObject json) => new()
    {
        Token = json["token"]?.GetValue<string>() ?? "",
        Name = json["name"]?.GetValue<string>() ?? "",
        GrantHours = json["grantHours"]?.GetValue<double>() ?? 0,
        Sku = json["sku"]?.GetValue<string>() ?? "",
        ExpiresAt = json["expiresAt"]?.GetValue<string>() ?? "",
        NetworkId = json["networkId"]?.GetValue<string>() ?? "",
    };

    /// <summary>Sync bypass profiles. Request/response as raw JSON.
    /// <c>POST /access/bypass-profiles</c></summary>
    public static async Task<string> SyncBypassProfilesAsync(string baseUrl, string token, string requestJson)
        => (await RequestAsync(baseUrl, "/access/bypass-profiles", HttpMethod.Post, token,
            JsonNode.Parse(requestJson)?.AsObject() ?? new JsonObject()))?.ToJsonString() ?? "{}";

    /// <summary>One shared-base edit.
    /// <c>POST /access/bypass-base</c> {country, add:[...]} or {country, remove:[...]}</summary>
    public static async Task BypassBaseEditAsync(string baseUrl, string token, string country, string site, bool on)
    {
        // One site per call: on=true sends {"country":…, "add":[site]}, on=false sends the same
        // under "remove".
        var body = new JsonObject { ["country"] = country };
        body[on ? "add" : "remove"] = new JsonArray(site);
        await RequestAsync(baseUrl, "/access/bypass-base", HttpMethod.Post, token, body);
    }

    /// <summary>Submit a base entry suggestion. Returns the echoed suggestion JSON.
    /// <c>POST /access/bypass-suggest</c> {country,kind,item,on}</summary>
    public static async Task<string> BypassSuggestAsync(string baseUrl, string token, string country, string site, bool on)
    {
        // Only the reply's "suggested" value is returned as text; a missing value or empty body
        // gives "{}".
        var body = new JsonObject { ["country"] = country, ["kind"] = "site", ["item"] = site, ["on"] = on };
        var json = await RequestAsync(baseUrl, "/access/bypass-suggest", HttpMethod.Post, token, body);
        return json?["suggested"]?.ToJsonString() ?? "{}";
    }

    /// <summary>Network management, one action per POST, selected by <paramref name="op"/>.</summary>
    public static async Task<JsonNode?> NetworksAsync(string baseUrl, string token, string op, JsonObject? fields = null)
    {
        // The op key is written into the caller's own object when one is passed, so that object
        // carries "op" after the call.
        var body = fields ?? new JsonObject();
        body["op"] = op;
        return await RequestAsync(baseUrl, "/access/networks", HttpMethod.Post, token, body);
    }

    private static async Task<JsonNode?> RequestAsync(string baseUrl, string path, HttpMethod method, string token, JsonObject? body = null)
    {
        // Surrounding spaces and trailing slashes are removed so the path's leading "/" is not
        // doubled. A blank base or a result that is not an absolute URI throws before any request
        // is sent.
        var b = baseUrl.Trim().TrimEnd('/');
        if (b.Length == 0 || !Uri.TryCreate(b + path, UriKind.Absolute, out var url))
            throw new AdminApiService.AdminException("Invalid server address");

        using var client = AuthService.HttpClientFor(true);
        using var req = new HttpRequestMessage(method, url);
        byte[]? bodyBytes = null;
        // The bearer header is attached only when a token is given, so calls can go out signed by
        // the device header alone.
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (body != null)
        {
            // The body is serialized to bytes once, so the exact bytes sent are the ones passed to
            // the signing step below.
            bodyBytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            req.Content = new ByteArrayContent(bodyBytes);
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        }
        // Device signature header, sent next to the bearer when available.
        var deviceHeader = DeviceSigning.HeaderFor(method.Method, url, bodyBytes);
        if (deviceHeader != null)
            req.Headers.TryAddWithoutValidation("Phantom-Device", deviceHeader);
        HttpResponseMessage resp;
        try
        {
            // Transport failures such as DNS or connection errors are rethrown as AdminException
            // with the original message, so callers handle a single exception type.
            resp = await client.SendAsync(req);
        }
        catch (Exception e)
        {
            throw new AdminApiService.AdminException("Network error: " + e.Message);
        }
        var code = (int)resp.StatusCode;
        // The body is read before any status check so the 402 branch and the generic HTTP message
        // can use it.
        var json = await resp.Content.ReadAsStringAsync();
        if (code == 401)
            throw new AdminApiService.AdminException("Sign in with an account to share access");
        // 402 shares both the machine string and the generic insufficient-funds copy — route to the right message.
        if (code == 402)
        {
            try
            {
                // Only the "insufficient_entitlement" error code gets the remaining-time text. Its
                // AdminException is rethrown, while any parse failure is swallowed and falls to
                // the wallet-balance message.
                if (JsonNode.Parse(json)?["error"]?.GetValue<string>() == "insufficient_entitlement")
                    throw new AdminApiService.AdminException("Not enough remaining VPN time for this pack.");
            }
            catch (AdminApiService.AdminException) { throw; }
            catch { }
            throw new AdminApiService.AdminException("Not enough wallet balance. Open Pay, or share from remaining VPN time.");
        }
        // 409 is read as the user having unlimited access, so there is no time to transfer.
        if (code == 409)
            throw new AdminApiService.AdminException("Your VPN has no time limit to transfer. Pay from the wallet instead.");
        if (code == 412)
            throw new AdminApiService.AdminException("Server wasn't started with -authorized-keys — device-key auth is disabled");
        if (code == 503)
            throw new AdminApiService.AdminException("Billing is not configured on this server yet");
        if (code == 404)
            throw new AdminApiService.AdminException("Already gone");
        // Any other status outside 200–299 throws with the code and raw body, e.g. "HTTP 500: …".
        if (code is < 200 or >= 300)
            throw new AdminApiService.AdminException($"HTTP {code}: {json}");
        // A successful but blank body returns null; callers expecting an object or array then use
        // their own empty or error path.
        return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json);
    }
}

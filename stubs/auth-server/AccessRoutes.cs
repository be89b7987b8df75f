// Stand-in for the server's auth proxy (see Program.cs): the /access/ routes AccessApiService,
// BypassProfileSync and SelfRevokeQueue call.
using System.Text;
using System.Text.Json.Nodes;
using static AuthServer.Http;

namespace AuthServer;

static class AccessRoutes
{
    public static void Map(WebApplication app, State state, Func<HttpContext, JsonObject> body, Func<HttpContext, User?> caller)
    {
        // Each route runs for a signed-in account, under the state's lock.
        void Route(string method, string pattern, Func<HttpContext, User, JsonObject, IResult> handler) =>
            app.MapMethods(pattern, new[] { method }, (HttpContext ctx) =>
            {
                var b = body(ctx);
                lock (state.Gate) return caller(ctx) is { } u ? handler(ctx, u, b) : Error(401, "sign in required");
            });
        string Arg(HttpContext ctx, string name) => ctx.Request.RouteValues[name]?.ToString() ?? "";
        (string Id, int Days, long PriceMinor)? Sku(string id) =>
            State.Skus.Any(s => s.Id == id) ? State.Skus.First(s => s.Id == id) : null;

        // Takes a pack's price from the wallet, or its days from the paid time left.
        IResult? Pay(User u, (string Id, int Days, long PriceMinor) sku, string payFrom)
        {
            if (payFrom == "entitlement")
            {
                if (u.ValidUntil - DateTimeOffset.UtcNow < TimeSpan.FromDays(sku.Days)) return Error(402, "insufficient_entitlement");
                u.ValidUntil -= TimeSpan.FromDays(sku.Days);
                return null;
            }
            if (u.WalletMinor < sku.PriceMinor) return Error(402, "insufficient_funds");
            u.WalletMinor -= sku.PriceMinor;
            return null;
        }

        Route("POST", "/access/invites", (ctx, u, b) =>
        {
            if (Sku(S(b, "sku")) is not { } sku) return Error(400, "unknown sku");
            var networkId = S(b, "networkId");
            if (networkId.Length > 0 && !state.Networks.Any(n => n.Id == networkId && n.OwnerId == u.Id)) return Error(404, "no such network");
            var payFrom = S(b, "payFrom") == "entitlement" ? "entitlement" : "wallet";
            if (Pay(u, sku, payFrom) is { } refused) return refused;
            var invite = new Invite
            {
                Name = S(b, "name"), GrantHours = sku.Days * 24, Sku = sku.Id, NetworkId = networkId, OwnerId = u.Id,
                PayFrom = payFrom, HeldMinor = payFrom == "wallet" ? sku.PriceMinor : 0,
            };
            state.Invites[invite.Token] = invite;
            return Ok(invite.Json());
        });
        Route("GET", "/access/invites", (ctx, u, b) =>
            Ok(new JsonArray(state.Invites.Values.Where(i => i.OwnerId == u.Id).Select(i => (JsonNode)i.Json()).ToArray())));
        Route("DELETE", "/access/invites/{token}", (ctx, u, b) =>
        {
            if (!state.Invites.TryGetValue(Arg(ctx, "token"), out var i) || i.OwnerId != u.Id) return Error(404, "no such invite");
            state.Invites.Remove(i.Token);
            // An unused invite gives back what it held.
            if (i.PayFrom == "wallet") u.WalletMinor += i.HeldMinor;
            else u.ValidUntil += TimeSpan.FromHours(i.GrantHours);
            return Ok(new JsonObject());
        });

        Route("POST", "/access/self", (ctx, u, b) =>
        {
            if (Sku(S(b, "sku")) is not { } sku) return Error(400, "unknown sku");
            if (Pay(u, sku, "wallet") is { } refused) return refused;
            u.ValidUntil = (u.ValidUntil > DateTimeOffset.UtcNow ? u.ValidUntil : DateTimeOffset.UtcNow).AddDays(sku.Days);
            return Ok(new JsonObject
            {
                ["sku"] = sku.Id, ["days"] = sku.Days, ["validUntil"] = u.ValidUntil.ToString("o"),
                ["priceMinor"] = sku.PriceMinor, ["currency"] = "EUR",
            });
        });

        Route("GET", "/access/pay-methods", (ctx, u, b) =>
        {
            var country = ctx.Request.Query["country"].ToString().ToUpperInvariant();
            if (country.Length != 2) return Error(400, "country required");
            return Ok(new JsonObject
            {
                ["currency"] = country == "PL" ? "PLN" : "EUR",
                ["topupPresetsMinor"] = new JsonArray(500, 1000, 2000),
                ["methods"] = new JsonArray(
                    new JsonObject { ["id"] = "card", ["kind"] = "card", ["title"] = "Card" },
                    new JsonObject { ["id"] = "bank-" + country.ToLowerInvariant(), ["kind"] = "bank", ["title"] = $"Bank ({country})", ["bankCode"] = "BANK_" + country }),
            });
        });

        JsonObject CheckoutJson(HttpContext ctx, Checkout c, User u) => new()
        {
            ["merchantRef"] = c.Ref, ["checkoutUrl"] = $"{ctx.Request.Scheme}://{ctx.Request.Host}/stub/pay/{c.Ref}",
            ["status"] = !c.Settled ? "pending" : c.Intent == "time" ? "applied" : "paid",
            ["paid"] = c.Settled, ["applied"] = c.Settled && c.Intent == "time", ["failed"] = false,
            ["sku"] = c.Sku, ["intent"] = c.Intent, ["validUntil"] = c.Intent == "time" && c.Settled ? u.ValidUntil.ToString("o") : "",
        };
        Route("POST", "/access/checkout", (ctx, u, b) =>
        {
            var intent = S(b, "intent");
            if (intent == "time" ? Sku(S(b, "sku")) == null : intent != "wallet" || L(b, "amountMinor") <= 0)
                return Error(400, "bad checkout");
            var c = new Checkout { UserId = u.Id, Intent = intent, Sku = S(b, "sku"), AmountMinor = L(b, "amountMinor") };
            state.Checkouts[c.Ref] = c;
            return Ok(CheckoutJson(ctx, c, u));
        });
        Route("GET", "/access/checkout/{ref}", (ctx, u, b) =>
        {
            if (!state.Checkouts.TryGetValue(Arg(ctx, "ref"), out var c) || c.UserId != u.Id) return Error(404, "no such checkout");
            // Settled once, when the payment stand-in has marked it paid.
            if (c.Paid && !c.Settled)
            {
                c.Settled = true;
                if (c.Intent == "wallet") u.WalletMinor += c.AmountMinor;
                else u.ValidUntil = (u.ValidUntil > DateTimeOffset.UtcNow ? u.ValidUntil : DateTimeOffset.UtcNow).AddDays(Sku(c.Sku)!.Value.Days);
            }
            return Ok(CheckoutJson(ctx, c, u));
        });

        Route("GET", "/access/devices", (ctx, u, b) => Ok(new JsonArray(state.AuthorizedKeys.Values.Where(k => k.OwnerId == u.Id)
            .Select(k => (JsonNode)new JsonObject { ["pubKey"] = k.Pub, ["name"] = k.Name, ["expiresAt"] = k.ExpiresAt }).ToArray())));
        Route("DELETE", "/access/devices/{pub}", (ctx, u, b) =>
            state.AuthorizedKeys.TryGetValue(Arg(ctx, "pub"), out var k) && k.OwnerId == u.Id && state.AuthorizedKeys.Remove(k.Pub)
                ? Ok(new JsonObject()) : Error(404, "no such key"));
        Route("GET", "/access/my-devices", (ctx, u, b) => Ok(new JsonArray(state.Devices.Values.Where(d => d.UserId == u.Id)
            .Select(d => (JsonNode)new JsonObject
            {
                ["key"] = d.Pub, ["address"] = State.DeviceAddress(d.Pub), ["lastSeen"] = d.LastSeen.ToString("o"),
                ["revoked"] = d.Revoked, ["online"] = !d.Revoked && DateTimeOffset.UtcNow - d.LastSeen < TimeSpan.FromMinutes(2),
            }).ToArray())));

        JsonObject Suggested(User u)
        {
            if (!state.Suggested.TryGetValue(u.Id, out var s)) state.Suggested[u.Id] = s = new JsonObject();
            return s;
        }
        JsonArray Bases() => new(state.BaseLists.Select(kv => (JsonNode)new JsonObject
            { ["name"] = kv.Value.Name, ["country"] = kv.Key, ["domains"] = new JsonArray(kv.Value.Domains.Select(d => (JsonNode)d).ToArray()) }).ToArray());

        // Each field keeps its newest write and each profile its newest deletion stamp.
        Route("POST", "/access/bypass-profiles", (ctx, u, b) =>
        {
            if (!state.Profiles.TryGetValue(u.Id, out var stored)) state.Profiles[u.Id] = stored = new JsonObject();
            if (b["profiles"] is JsonObject incoming)
                foreach (var (name, node) in incoming)
                {
                    if (node is not JsonObject p) continue;
                    if (stored[name] is not JsonObject current) stored[name] = current = new JsonObject();
                    foreach (var field in new[] { "domains", "apps" })
                        if (p[field] is JsonObject f && (current[field] is not JsonObject c || L(f, "at") > L(c, "at")))
                            current[field] = f.DeepClone();
                    if (L(p, "deleted_at") > L(current, "deleted_at")) current["deleted_at"] = L(p, "deleted_at");
                }
            return Ok(new JsonObject
            {
                ["profiles"] = stored.DeepClone(), ["base"] = Bases(), ["country"] = state.Country,
                ["canEditBase"] = u.CanEditBase, ["suggested"] = Suggested(u).DeepClone(),
            });
        });
        Route("POST", "/access/bypass-base", (ctx, u, b) =>
        {
            var country = S(b, "country").ToUpperInvariant();
            if (!u.CanEditBase) return Error(403, "only editors change the ready-made lists");
            if (country.Length != 2) return Error(400, "country required");
            if (!state.BaseLists.TryGetValue(country, out var list)) state.BaseLists[country] = list = (country, new List<string>());
            foreach (var site in (b["add"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? ""))
                if (site.Length > 0 && !list.Domains.Contains(site)) list.Domains.Add(site);
            foreach (var site in (b["remove"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? ""))
                list.Domains.Remove(site);
            return Ok(new JsonObject { ["base"] = Bases() });
        });
        Route("POST", "/access/bypass-suggest", (ctx, u, b) =>
        {
            string country = S(b, "country").ToUpperInvariant(), kind = S(b, "kind"), item = S(b, "item");
            if (country.Length != 2 || kind.Length == 0 || item.Length == 0) return Error(400, "country, kind and item required");
            var all = Suggested(u);
            if (all[country] is not JsonObject kinds) all[country] = kinds = new JsonObject();
            if (kinds[kind] is not JsonArray items) kinds[kind] = items = new JsonArray();
            foreach (var old in items.Where(n => n?.ToString() == item).ToList()) items.Remove(old);
            if (B(b, "on")) items.Add(item);
            return Ok(new JsonObject { ["suggested"] = new JsonObject { ["country"] = country, ["kind"] = kind, ["item"] = item, ["on"] = B(b, "on") } });
        });

        JsonObject NetworkJson(Network n)
        {
            var owner = state.UserById(n.OwnerId)!;
            var prefix = n.Subnet[..n.Subnet.LastIndexOf('.')];
            var devices = state.Devices.Values.Where(d => d.UserId == n.OwnerId && !d.Revoked).Select((d, i) => (JsonNode)new JsonObject
            {
                ["username"] = owner.Email, ["pubKey"] = d.Pub, ["assignedIp"] = $"{prefix}.{i + 2}",
                ["online"] = DateTimeOffset.UtcNow - d.LastSeen < TimeSpan.FromMinutes(2),
            });
            return new JsonObject
                { ["id"] = n.Id, ["name"] = n.Name, ["kind"] = n.Kind, ["subnet"] = n.Subnet, ["devices"] = new JsonArray(devices.ToArray()) };
        }
        Route("POST", "/access/networks", (ctx, u, b) =>
        {
            var mine = state.Networks.Where(n => n.OwnerId == u.Id).ToList();
            var found = mine.FirstOrDefault(n => n.Id == S(b, "id"));
            switch (S(b, "op"))
            {
                case "list":
                    return Ok(new JsonObject { ["networks"] = new JsonArray(mine.Select(n => (JsonNode)NetworkJson(n)).ToArray()) });
                case "create":
                    if (S(b, "name").Trim().Length == 0) return Error(400, "name required");
                    var made = new Network
                    {
                        Name = S(b, "name").Trim(), Kind = S(b, "kind") == "internet" ? "internet" : "devices", OwnerId = u.Id,
                        Subnet = $"10.77.{state.Networks.Count + 1}.0/24",
                    };
                    state.Networks.Add(made);
                    return Ok(new JsonObject { ["network"] = NetworkJson(made) });
                case "rename" when found != null:
                    found.Name = S(b, "name").Trim().Length > 0 ? S(b, "name").Trim() : found.Name;
                    return Ok(new JsonObject { ["network"] = NetworkJson(found) });
                case "delete" when found != null:
                    state.Networks.Remove(found);
                    return Ok(new JsonObject());
                case "rename" or "delete":
                    return Error(404, "no such network");
                default:
                    return Error(400, "unknown op");
            }
        });

        // Needs no session: the proof is the device's own signature.
        app.MapPost("/access/devices/self/revoke", (HttpContext ctx) =>
        {
            var b = body(ctx);
            var pub = S(b, "pubKey");
            bool signed;
            try { signed = State.Verify(pub, Encoding.UTF8.GetBytes("phantom-self-revoke\n" + pub), Convert.FromBase64String(S(b, "sig"))); }
            catch (FormatException) { signed = false; }
            if (!signed) return Error(403, "proof rejected");
            lock (state.Gate)
            {
                if (!state.Devices.TryGetValue(pub, out var d)) return Error(404, "unknown device");
                d.Revoked = true;
                return Ok(new JsonObject { ["revoked"] = true });
            }
        });
    }
}

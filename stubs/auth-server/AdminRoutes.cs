// Stand-in for the server's auth proxy (see Program.cs): the /admin/ routes AdminApiService
// calls, and the /stub/ routes that only a test (or whoever runs the stand-in) calls, all with the
// admin secret. The /stub/ routes make accounts, set approval, and stand in for a payment.
using System.Text.Json.Nodes;
using static AuthServer.Http;

namespace AuthServer;

static class AdminRoutes
{
    public static void Map(WebApplication app, State state, Func<HttpContext, JsonObject> body, Func<HttpContext, bool> isAdmin)
    {
        void Route(string method, string pattern, Func<HttpContext, JsonObject, IResult> handler) =>
            app.MapMethods(pattern, new[] { method }, (HttpContext ctx) =>
            {
                var b = body(ctx);
                if (!isAdmin(ctx)) return Error(401, "wrong admin secret");
                lock (state.Gate) return handler(ctx, b);
            });
        string Arg(HttpContext ctx, string name) => ctx.Request.RouteValues[name]?.ToString() ?? "";
        Route("POST", "/admin/invites", (ctx, b) =>
        {
            if (b["grantHours"] is not JsonValue v || !v.TryGetValue<double>(out var hours) || hours < 0)
                return Error(400, "grantHours required");
            var invite = new Invite { Name = S(b, "name"), GrantHours = hours };
            state.Invites[invite.Token] = invite;
            return Ok(invite.Json());
        });
        Route("GET", "/admin/invites", (ctx, b) => Ok(new JsonArray(state.Invites.Values.Select(i => (JsonNode)i.Json()).ToArray())));
        Route("DELETE", "/admin/invites/{token}", (ctx, b) =>
            state.Invites.Remove(Arg(ctx, "token")) ? Ok(new JsonObject()) : Error(404, "no such invite"));
        Route("GET", "/admin/authorized-keys", (ctx, b) => Ok(new JsonArray(state.AuthorizedKeys.Values
            .Select(k => (JsonNode)new JsonObject { ["pubKey"] = k.Pub, ["name"] = k.Name, ["expiresAt"] = k.ExpiresAt }).ToArray())));
        Route("DELETE", "/admin/authorized-keys/{pub}", (ctx, b) =>
            state.AuthorizedKeys.Remove(Arg(ctx, "pub")) ? Ok(new JsonObject()) : Error(404, "no such key"));

        Route("POST", "/stub/users", (ctx, b) =>
        {
            if (S(b, "email").Length == 0 || state.FindUser(S(b, "email")) != null) return Error(409, "email missing or taken");
            var u = state.AddUser(S(b, "email"), S(b, "password"));
            u.Totp = S(b, "totp");
            u.CanEditBase = B(b, "canEditBase");
            return Ok(new JsonObject { ["id"] = u.Id });
        });
        Route("POST", "/stub/settings", (ctx, b) =>
        {
            state.RequireApproval = B(b, "requireApproval");
            return Ok(new JsonObject { ["requireApproval"] = state.RequireApproval });
        });
        Route("POST", "/stub/wallet", (ctx, b) =>
        {
            if (state.FindUser(S(b, "email")) is not { } u || L(b, "amountMinor") <= 0) return Error(400, "email and amountMinor required");
            u.WalletMinor += L(b, "amountMinor");
            return Ok(new JsonObject { ["balanceMinor"] = u.WalletMinor });
        });
        // Where a checkout's pay URL leads: this stand-in takes no payment.
        app.MapGet("/stub/pay/{ref}", (HttpContext ctx) =>
            Results.Text($"Payment stand-in: checkout {Arg(ctx, "ref")} stays pending until a test marks it paid."));
        Route("POST", "/stub/checkout/{ref}/paid", (ctx, b) =>
        {
            if (!state.Checkouts.TryGetValue(Arg(ctx, "ref"), out var c)) return Error(404, "no such checkout");
            c.Paid = true;
            return Ok(new JsonObject());
        });
    }
}

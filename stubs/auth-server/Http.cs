// Stand-in for the server's auth proxy (see Program.cs): small helpers for reading bodies and
// writing answers.
using System.Text.Json.Nodes;

namespace AuthServer;

static class Http
{
    public static string S(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    public static bool B(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    public static long L(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<long>(out var l) ? l : 0;
    public static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);
    public static IResult Ok(JsonNode body) => Results.Json(body);
}

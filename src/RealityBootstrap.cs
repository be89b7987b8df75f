/*
 * Starts pt-client as a child process with the options Args builds, writes one JSON request line
 * to its standard input and closes it. It then takes the last non-empty line of its output as the
 * JSON answer. RunAsync turns a failed start, the timeout and pipe errors into an Outcome with
 * Error set rather than throwing them.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PhantomTunnel;

/// <summary>Runs pt-client once in its bootstrap mode to carry one JSON request to the server over Reality.</summary>
public static class RealityBootstrap
{
    /// <summary>Result on success, Error otherwise.</summary>
    public sealed record Outcome(JsonObject? Result, string? Error);

    /// <summary>
    /// An empty fingerprint becomes "chrome"; each value is its own list item, and RunAsync adds
    /// them to ArgumentList so that values with spaces need no quoting.
    /// </summary>
    public static List<string> Args(string server, string publicKey, string shortId, string serverName, string fingerprint) =>
        new()
        {
            "-bootstrap",
            "-server", server,
            "-reality-public-key", publicKey,
            "-reality-short-id", shortId,
            "-reality-server-name", serverName,
            "-reality-fingerprint", string.IsNullOrEmpty(fingerprint) ? "chrome" : fingerprint,
        };

    /// <summary>
    /// Writes the request to pt-client's standard input and reads one JSON answer from its output.
    /// An "error" field, a failed exit or the timeout become Error.
    /// </summary>
    public static async Task<Outcome> RunAsync(string clientPath, IEnumerable<string> args, JsonObject request, TimeSpan timeout)
    {
        var psi = new ProcessStartInfo
        {
            FileName = clientPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // One timeout covers reading both streams and waiting for exit, but not writing the
        // request.
        using var cts = new CancellationTokenSource(timeout);
        Process process;
        try { process = Process.Start(psi)!; }
        catch (Exception ex) { return new Outcome(null, "Failed to start pt-client: " + ex.Message); }
        using (process)
        {
            try
            {
                await process.StandardInput.WriteLineAsync(request.ToJsonString());
                // Closing standard input gives the child end-of-input after the single request
                // line.
                process.StandardInput.Close();
                // Both streams are read at the same time, before waiting for exit, so that a full
                // pipe cannot block the child while this side waits.
                var stdout = process.StandardOutput.ReadToEndAsync(cts.Token);
                var stderr = process.StandardError.ReadToEndAsync(cts.Token);
                await process.WaitForExitAsync(cts.Token);
                var output = (await stdout).Trim();
                var errors = (await stderr).Trim();
                // Only the last non-empty line is parsed, so earlier log lines are skipped:
                // "starting\n{\"ok\":true}" gives {"ok":true}. Text that is not JSON, or JSON that
                // is not an object, leaves the answer null.
                var last = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? "";
                JsonObject? answer = null;
                try { answer = JsonNode.Parse(last) as JsonObject; } catch (JsonException) { }
                // A non-empty error field wins even with exit code 0; a non-zero exit comes next,
                // reported with the standard error text or else the exit code. Exit 0 with "{}"
                // gives Result {}.
                if (answer?["error"] is JsonValue e && e.TryGetValue<string>(out var message) && message.Length > 0)
                    return new Outcome(null, message);
                if (process.ExitCode != 0)
                    return new Outcome(null, errors.Length > 0 ? errors : $"pt-client bootstrap failed (exit {process.ExitCode})");
                return answer != null ? new Outcome(answer, null) : new Outcome(null, "pt-client bootstrap gave no answer");
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed on timeout; a failure to kill is ignored,
                // because the outcome is the timeout either way.
                try { process.Kill(entireProcessTree: true); } catch { }
                return new Outcome(null, "pt-client bootstrap timed out");
            }
            catch (IOException ex)
            {
                return new Outcome(null, "pt-client bootstrap failed: " + ex.Message);
            }
        }
    }
}

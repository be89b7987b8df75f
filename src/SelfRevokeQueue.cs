namespace PhantomTunnel;

using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>
/// Remembers a device's self-revocation proof until the server has acknowledged it.
/// Delivery runs every five minutes until every queued proof has been settled by the server.
/// </summary>
internal static class SelfRevokeQueue
{
    /// <summary>
    /// Record equality compares pubKey and sig by value, so Contains and == match equal proofs and
    /// duplicates are never queued twice.
    /// </summary>
    public sealed record Item(string pubKey, string sig);

    private static readonly object Gate = new();
    private static int _delivering;

    private static string FilePath => Path.Combine(ConfigStore.DataDir, "pending_self_revokes.json");

    public static List<Item> Pending()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return new();
                return JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath)) ?? new();
            }
            catch
            {
                // A missing, unreadable or corrupt file counts as an empty queue, and the next
                // Save overwrites it.
                return new();
            }
        }
    }

    private static void Save(List<Item> items)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(ConfigStore.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
        }
    }

    /// <summary>
    /// Queues this device's own self-revocation proof.
    /// </summary>
    public static void Add()
    {
        var item = DeviceSigning.SelfRevokeProof();
        if (item == null) return;
        // Read, change and write under one lock, so a delivery loop saving at the same time
        // cannot drop the new proof.
        lock (Gate)
        {
            var items = Pending();
            if (!items.Contains(item)) items.Add(item);
            Save(items);
        }
    }

    public static void Deliver(TunnelConfig config)
    {
        if (Pending().Count == 0) return;
        // Only one delivery loop runs at a time. A second call returns while the flag is 1.
        if (Interlocked.Exchange(ref _delivering, 1) == 1) return;

        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // The loop iterates a snapshot. After each success the file is read again, so
                    // proofs added in the meantime are not lost.
                    foreach (var item in Pending())
                    {
                        if (await SendAsync(config, item))
                        {
                            lock (Gate)
                            {
                                var items = Pending();
                                items.RemoveAll(i => i == item);
                                Save(items);
                            }
                        }
                    }
                    if (Pending().Count == 0) return;
                    await Task.Delay(TimeSpan.FromMinutes(5));
                }
            }
            finally
            {
                // The flag is reset even if the loop throws, so a later Deliver can start a new
                // loop.
                Interlocked.Exchange(ref _delivering, 0);
            }
        });
    }

    /// <summary>
    /// 2xx is acknowledged; any other 4xx except 429 is terminal and clears the item.
    /// </summary>
    private static async Task<bool> SendAsync(TunnelConfig config, Item item)
    {
        var authUrl = config.EffectiveAuthURL();
        // Without an auth URL the proof stays queued and is retried next round.
        if (authUrl.Length == 0) return false;
        try
        {
            using var client = AuthService.HttpClientFor(config.TlsSkipVerify);
            using var body = new StringContent(JsonSerializer.Serialize(item), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(
                new Uri(authUrl + "/access/devices/self/revoke"), body);
            var code = (int)response.StatusCode;
            // 429, 5xx and network errors return false and keep the item. Other codes from 200 to
            // 499 remove it.
            return code >= 200 && code < 500 && code != 429;
        }
        catch
        {
            return false;
        }
    }
}

using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;

namespace PhantomTunnel;

sealed class BandwidthSampler
{
    /// <summary>
    /// Length of each history array; at the two-second tick, 60 slots cover about two minutes.
    /// </summary>
    public const int Samples = 60;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public double[] InHistory { get; } = new double[Samples];
    public double[] OutHistory { get; } = new double[Samples];
    /// <summary>
    /// Each slot lists up to five hosts whose usage grew most since the previous /usage reply,
    /// indexed in step with InHistory and OutHistory.
    /// </summary>
    public List<string>[] Talkers { get; } = Enumerable.Range(0, Samples).Select(_ => new List<string>()).ToArray();
    public List<UsageHistory.Site> RawSites { get; private set; } = new();     // /usage straight from the bridge, no crediting
    public List<UsageHistory.Site> SessionSites { get; private set; } = new(); // what this session actually cost, crediting already subtracted
    public SessionStatus? Status { get; private set; }
    public double CurrentIn { get; private set; }
    public double CurrentOut { get; private set; }
    public bool HasStats { get; private set; }
    public event EventHandler? Sampled;

    private readonly Func<int?> _statsPort;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Cumulative in and out bytes and the UTC time of the last /bandwidth reply; null until the
    /// first reply, so that reply yields no rate.
    /// </summary>
    private (ulong, ulong, DateTime)? _lastTotals;
    private readonly Dictionary<string, long> _prevSiteTotals = new();
    /// <summary>
    /// Set when Record appends a rate slot and cleared once NoteTalkers shifts Talkers for it, so
    /// Talkers shifts at most once per rate sample.
    /// </summary>
    private bool _needTalkerSlot;

    public BandwidthSampler(Func<int?> statsPort)
    {
        _statsPort = statsPort;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => PollAsync();
    }

    public void Start()
    {
        if (!_timer.Dispatcher.CheckAccess()) { _timer.Dispatcher.InvokeAsync(Start); return; }
        // A second Start while running returns here, leaving the history intact.
        if (_timer.IsEnabled) return;
        Reset();
        UsageHistory.ClearLiveBaseline();
        _timer.Start();
        _ = PollAsync();
    }

    public void Stop()
    {
        if (!_timer.Dispatcher.CheckAccess()) { _timer.Dispatcher.InvokeAsync(Stop); return; }
        _timer.Stop();
        HasStats = false;
        Status = null;
    }

    public void Reset()
    {
        Array.Clear(InHistory);
        Array.Clear(OutHistory);
        for (int i = 0; i < Samples; i++) Talkers[i] = new List<string>();
        CurrentIn = 0;
        CurrentOut = 0;
        _lastTotals = null;
        _prevSiteTotals.Clear();
        _needTalkerSlot = false;
        RawSites = new List<UsageHistory.Site>();
        SessionSites = new List<UsageHistory.Site>();
        HasStats = false;
    }

    // Clears only the session's per-site usage: the current raw counters become the new
    // baseline, while the rate history and talker tracking are left untouched.
    public void ClearSession()
    {
        UsageHistory.SetLiveBaseline(RawSites);
        SessionSites = new();
    }

    private sealed class BandwidthTotals
    {
        public ulong BytesIn { get; set; }
        public ulong BytesOut { get; set; }
    }

    public async Task PollAsync()
    {
        int? port = _statsPort();
        // With no port, Sampled is still raised so listeners refresh, but no request is made.
        if (port is null) { Sampled?.Invoke(this, EventArgs.Empty); return; }
        // Each endpoint fails on its own; a failed request keeps the previous value. An answer that
        // arrives after Stop is dropped, so a stopped sampler stays stopped.
        try { var status = JsonSerializer.Deserialize<SessionStatus>(await _http.GetStringAsync($"http://127.0.0.1:{port}/status"), JsonOptions); if (!_timer.IsEnabled) return; Status = status; } catch { }
        try
        {
            var totals = JsonSerializer.Deserialize<BandwidthTotals>(await _http.GetStringAsync($"http://127.0.0.1:{port}/bandwidth"), JsonOptions);
            if (!_timer.IsEnabled) return;
            if (totals is not null) { HasStats = true; Record(totals.BytesIn, totals.BytesOut, DateTime.UtcNow); }
        }
        catch { }
        // A null Sites list becomes empty; SessionSites is RawSites minus the baseline that
        // ClearSession records.
        try { var usage = UsageHistory.Parse(await _http.GetStringAsync($"http://127.0.0.1:{port}/usage")); if (!_timer.IsEnabled) return; RawSites = usage.Sites ?? new(); NoteTalkers(RawSites); SessionSites = UsageHistory.AfterBaseline(RawSites); } catch { }
        if (!_timer.IsEnabled) return;
        Sampled?.Invoke(this, EventArgs.Empty);
    }

    private void Record(ulong totalIn, ulong totalOut, DateTime now)
    {
        double inSample = 0, outSample = 0;
        // If either counter is lower than the stored one, no rate is computed; the totals are
        // re-based and the current rates show 0.
        if (_lastTotals is { } last && totalIn >= last.Item1 && totalOut >= last.Item2)
        {
            double elapsed = (now - last.Item3).TotalSeconds;
            // Replies less than 0.2 s apart add no slot. Example: 10,000,000 then 10,400,000 bytes
            // in over 2.0 s gives 200,000 bytes per second.
            if (elapsed > 0.2)
            {
                inSample = (totalIn - last.Item1) / elapsed;
                outSample = (totalOut - last.Item2) / elapsed;
                ShiftAndAppend(InHistory, inSample);
                ShiftAndAppend(OutHistory, outSample);
                // A slot still owed to the last sample (its usage request failed) is taken now,
                // empty, so Talkers keeps shifting with the rate history.
                if (_needTalkerSlot) { Array.Copy(Talkers, 1, Talkers, 0, Talkers.Length - 1); Talkers[^1] = new List<string>(); }
                _needTalkerSlot = true;
            }
        }
        _lastTotals = (totalIn, totalOut, now);
        CurrentIn = inSample;
        CurrentOut = outSample;
    }

    private static void ShiftAndAppend(double[] history, double value)
    {
        Array.Copy(history, 1, history, 0, history.Length - 1);
        history[^1] = value;
    }

    private void NoteTalkers(List<UsageHistory.Site> sites)
    {
        // A host not seen in the previous reply counts its whole total; a shrinking total clamps
        // to 0 and is dropped.
        List<string> top = sites.Select(s =>
            {
                _prevSiteTotals.TryGetValue(s.Host, out long prev);
                return (s.Host, Delta: Math.Max(0L, s.Total - prev));
            })
            .Where(x => x.Delta > 0)
            .OrderByDescending(x => x.Delta)
            .Take(5)
            .Select(x => x.Host)
            .ToList();

        // Rebuilt from this reply alone, so a host that disappears and later returns counts its
        // full total again.
        _prevSiteTotals.Clear();
        foreach (var site in sites) _prevSiteTotals[site.Host] = site.Total;

        // Without a new rate slot, the last slot is overwritten rather than shifted.
        if (_needTalkerSlot)
        {
            Array.Copy(Talkers, 1, Talkers, 0, Talkers.Length - 1);
            _needTalkerSlot = false;
        }
        Talkers[^1] = top;
    }
}

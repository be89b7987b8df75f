using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace PhantomTunnel;

// Keeps the saved bypass profiles in step with the account: the local set goes out shortly after a change, and the server's answer is taken; a timer pulls changes other devices made.
public sealed class BypassProfileSync {
    private readonly TunnelConfig _config;
    private readonly Action<Action> _onUiThread;
    private readonly Action _applied;

    private CancellationTokenSource? _pending;
    private Timer? _timer;
    /// <summary>
    /// Set to 1 while a round trip is in flight. Begin returns early when it is already 1, so only
    /// one request is ever out at a time.
    /// </summary>
    private int _running;

    public BypassProfileSync(TunnelConfig config, Action<Action> onUiThread, Action applied) {
        _config = config;
        _onUiThread = onUiThread;
        _applied = applied;
    }

    // First pull a few seconds after start; then every fifteen minutes.
    public void Start() {
        // The timer's first tick is also fifteen minutes out. The early pull comes from the
        // SyncSoon call below, and the ticks go through the same debounce as edits.
        _timer = new Timer(_ => SyncSoon(), null, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
        SyncSoon(TimeSpan.FromSeconds(3));
    }

    // Send what is here shortly after the last change, so a burst of edits goes out once.
    public void SyncSoon(TimeSpan? after = null) {
        var cts = new CancellationTokenSource();
        // Swapping in the new source and cancelling the old one means only the latest call's delay
        // reaches Begin. Earlier delays end cancelled.
        Interlocked.Exchange(ref _pending, cts)?.Cancel();
        Task.Delay(after ?? TimeSpan.FromSeconds(1.5), cts.Token).ContinueWith(t => {
            // Begin runs on the UI thread, where edits happen, so the snapshot it takes is
            // consistent with them.
            if (!t.IsCanceled) _onUiThread(Begin);
        }, TaskScheduler.Default);
    }

    private static string Request(TunnelConfig c) =>
        BypassProfiles.SyncRequest(c.BypassProfiles, c.BypassProfileTimes, c.BypassProfileDeleted);

    private void Begin() {
        var token = _config.Token?.Trim() ?? "";
        if (!_config.HasSession || token.Length == 0) return;
        // If a request is already running, this call is dropped rather than queued. A later edit
        // or timer tick picks up anything it missed.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        // This snapshot of the request is what Apply compares against once the answer arrives.
        var sent = Request(_config);
        var baseUrl = _config.EffectiveAuthURL();
        Task.Run(async () => {
            try {
                string answer;
                try { answer = await AccessApiService.SyncBypassProfilesAsync(baseUrl, token, sent); }
                catch (Exception ex) {
                    Console.Error.WriteLine("bypass profiles: sync: " + ex.Message);
                    return; // the timer or the next edit retries
                }
                // The answer is applied on the UI thread. By then the config may have been edited,
                // which Apply checks first.
                _onUiThread(() => Apply(sent, answer));
            }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    private void Apply(string sent, string answer) {
        // This compares serialized bodies, so any change to profiles, times or deletions since the
        // send counts as an edit.
        if (Request(_config) != sent) {
            // An edit landed during the round trip; the next push carries it.
            SyncSoon();
            return;
        }
        var (profiles, times, deleted) = BypassProfiles.FromSync(answer);
        var (bases, country) = BypassProfiles.AnswerPlace(answer);
        var (canEditBase, suggested) = BypassProfiles.AnswerRole(answer);
        // This is computed before the assignments below, which would otherwise hide every
        // difference. A null base list leaves the stored lists in place and is not a change.
        var placeChanged = country != _config.BypassCountry
            || (bases is not null && JsonSerializer.Serialize(bases) != JsonSerializer.Serialize(_config.BypassBaseLists))
            || canEditBase != _config.BypassCanEditBase
            || JsonSerializer.Serialize(suggested) != JsonSerializer.Serialize(_config.BypassSuggested);
        if (bases is not null) _config.BypassBaseLists = bases;
        _config.BypassCountry = country;
        _config.BypassCanEditBase = canEditBase;
        _config.BypassSuggested = suggested;
        // If the answer rebuilds into the very body that was sent, the profiles stay untouched. A
        // save happens only when the country, base, role or suggestions moved.
        if (BypassProfiles.SyncRequest(profiles, times, deleted) == sent) {
            // The account holds exactly what was sent.
            if (placeChanged) {
                ConfigStore.Save(_config);
                _applied();
            }
            return;
        }
        // The account holds something else: take it.
        _config.BypassProfiles = profiles;
        _config.BypassProfileTimes = times;
        _config.BypassProfileDeleted = deleted;
        var active = _config.ActiveBypassProfile;
        // If the active profile survived, its domains are refreshed as a comma list. If the
        // account no longer has it, no profile is active.
        if (active.Length > 0) {
            if (profiles.TryGetValue(active, out var domains)) _config.BypassDomains = string.Join(",", domains);
            else _config.ActiveBypassProfile = "";
        }
        ConfigStore.Save(_config);
        _applied();
    }
}

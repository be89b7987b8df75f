/*
 * Runs the external tunnel client as a child process and turns its log output into observable
 * state for the UI. Connect builds a command line from the saved config, starts the client
 * (elevated in tun mode) and polls a temp log file every 300 ms on the UI thread. HandleLogLine
 * maps each complete line to state changes, token renewals, addresses, the stats port or a
 * refusal. Every stop path (user disconnect, refusal, unexpected exit) clears the same fields and
 * deletes the log file. An unexpected exit counts as a failure; two in a row make the next Connect
 * rotate to another cached server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace PhantomTunnel
{
    /// <summary>
    /// Launches pt-client.exe and tracks the tunnel state by polling the log file.
    /// Log file is used instead of stdout/stderr pipes to avoid the UI thread
    /// entering a kernel wait state (which blocks even Dispatcher.BeginInvoke).
    /// </summary>
    public class TunnelManager : IDisposable
    {
        /// <summary>
        /// Backing fields for the three flags below; their setters raise StateChanged only when the
        /// value actually flips.
        /// </summary>
        private bool _unprotected;
        private bool _serverFull;
        private bool _entitlementExpired;
        private readonly TunnelConfig _config;
        private Process? _process;
        private string? _logFilePath;
        /// <summary>
        /// Byte position in the log file up to which lines have already been handled; reset to 0
        /// for each new log file.
        /// </summary>
        private long _logFileOffset;
        private DispatcherTimer? _logPollTimer;
        /// <summary>
        /// Set before any deliberate stop so the process Exited handler does not count the exit as
        /// a failure or move to Failed.
        /// </summary>
        private bool _intentionalDisconnect;
        /// <summary>
        /// Incremented on each unexpected client exit and cleared when a "tun: connected" or
        /// migration line is parsed; at 2 or more, Connect tries another server first.
        /// </summary>
        private int _consecutiveFailures;

        /// <summary>
        /// Changed only through SetState, which also starts or stops the bandwidth sampler and
        /// raises StateChanged.
        /// </summary>
        public TunnelState State { get; private set; } = TunnelState.Disconnected;
        /// <summary>This device's primary tunnel address.</summary>
        public string AssignedCidr { get; private set; } = "";

        /// <summary>Extra overlay addresses keyed by gateway hostname. Republish on change — observers hold a reference.</summary>
        public ConcurrentDictionary<string, string> OverlayCidrs { get; } = new();

        /// <summary>
        /// Filled from the "gw=" field of a connect or migration line; cleared whenever the client
        /// stops.
        /// </summary>
        public string Gateway { get; private set; } = "";
        /// <summary>
        /// Parsed from the client's "stats: listening on" line, null while no client is running;
        /// the bandwidth sampler reads it through a delegate.
        /// </summary>
        public int? StatsPort { get; private set; }
        /// <summary>
        /// Not cleared on stop, unlike the other connection fields, so it keeps the last address
        /// the client reported.
        /// </summary>
        public string? DeviceAddress { get; private set; }

        public bool Unprotected
        {
            get => _unprotected;
            private set { if (_unprotected != value) { _unprotected = value; StateChanged?.Invoke(this, EventArgs.Empty); } }
        }

        public bool ServerFull
        {
            get => _serverFull;
            private set { if (_serverFull != value) { _serverFull = value; StateChanged?.Invoke(this, EventArgs.Empty); } }
        }

        /// <summary>The last attempt was refused for an unpaid period (expired or still unpaid).</summary>
        public bool EntitlementExpired
        {
            get => _entitlementExpired;
            private set { if (_entitlementExpired != value) { _entitlementExpired = value; StateChanged?.Invoke(this, EventArgs.Empty); } }
        }

        /// <summary>
        /// Raised for state transitions and for changes to the flags, the address fields or the
        /// overlay map; not raised from the DeviceAddress or StatsPort setters.
        /// </summary>
        public event EventHandler? StateChanged;
        /// <summary>
        /// Carries every ordinary log line plus app messages such as "✗ …" failures and "✓ token
        /// renewed"; raw token lines are never forwarded.
        /// </summary>
        public event EventHandler<string>? LogLineReceived;

        /// <summary>Raised when a saved session is no longer valid and the user was signed out — return to the login screen.</summary>
        public event EventHandler? SessionExpired;

        /// <summary>Bounded bandwidth samples for the in-page chart — sampled here, not in a view, so closing the page doesn't leave a dead timer behind.</summary>
        internal BandwidthSampler Bandwidth { get; }

        public TunnelManager(TunnelConfig config)
        {
            _config = config;
            // The lambda reads StatsPort on each call, so the sampler always sees the port of the
            // currently running client, or null.
            Bandwidth = new BandwidthSampler(() => StatsPort);
        }

        public async Task ConnectAsync()
        {
            // Ignores a call while a client is running or a session check is already in flight.
            if (_process != null || State == TunnelState.Connecting) return;

            // With a saved token (and no device key), check the session first so an expired one
            // leads back to sign-in instead of a failing tunnel. Any other error falls through to
            // the plain connect below.
            if (!string.IsNullOrEmpty(_config.Token) && string.IsNullOrEmpty(_config.DeviceKeyHex))
            {
                // Connecting is set before the await so a second ConnectAsync during the check
                // returns at the guard above.
                SetState(TunnelState.Connecting);
                LogLineReceived?.Invoke(this, "Checking session…");
                try
                {
                    await AuthService.FetchConfigAsync(_config.Server, tls: true,
                        authProxyPort: _config.EffectiveAuthProxyPort(), tlsSkipVerify: _config.TlsSkipVerify, reality: null,
                        token: _config.Token);
                }
                catch (Exception ex) when (AuthService.IsUnauthorized(ex))
                {
                    // An unauthorized answer clears the token, raises SessionExpired and leaves
                    // the state Failed; no client is started.
                    RejectExpiredSession();
                    return;
                }
                catch
                {
                    // Config unavailable — connect anyway; the tunnel will surface it.
                }
            }

            // Reached after a successful check, a non-auth error, or when no check is needed (no
            // token, or a device key is set).
            Connect();
        }

        public void Connect()
        {
            // Only this guard prevents a second client; unlike ConnectAsync it does not look at
            // State.
            if (_process != null) return;
            // Before relying on anything saved: if the previous run handed a renewed token off and
            // died before saving it, it is sitting in the handover file.
            TakeStrandedRenewedToken();
            // Consecutive failures rotate the server so the retry does not probe the same one that just failed.
            if (_consecutiveFailures >= 2)
                TryBootstrapServer();
            // The checks below run after the handover and rotation steps, so a rotated server or
            // recovered token is what gets validated.
            if (string.IsNullOrWhiteSpace(_config.Server))
            {
                Fail("Server address is empty");
                return;
            }

            if (string.IsNullOrWhiteSpace(_config.KeyHex))
            {
                Fail("Encryption key is empty — use Sign In or paste key in Settings");
                return;
            }

            string? ptClientPath = PtClientLocator.FindBinary();
            if (ptClientPath == null)
            {
                Fail("pt-client.exe not found.\nPlace it next to PhantomTunnel.exe");
                return;
            }

            // Resets everything the previous run may have left, so flags such as
            // EntitlementExpired do not carry over into a new attempt.
            _intentionalDisconnect = false;
            StatsPort = null;
            Unprotected = false;
            ServerFull = false;
            EntitlementExpired = false;
            AssignedCidr = "";
            OverlayCidrs.Clear();
            Gateway = "";
            SetState(TunnelState.Connecting);

            // Create a temp log file and start polling it on a wall-clock timer.
            // Reading from a file avoids SynchronizationContext entirely; the
            // DispatcherTimer ticks on the UI thread via Win32 messages.
            _logFilePath = Path.Combine(Path.GetTempPath(), $"phantom-tunnel-{Guid.NewGuid():N}.log");
            // Must be set before BuildArgs, which passes this path to the client as -log-file.
            _logFileOffset = 0;

            // Any mode value other than "tun" runs the client in socks mode.
            bool isTun = _config.Mode == "tun";

            var psi = new ProcessStartInfo
            {
                FileName = ptClientPath,
                CreateNoWindow = true,
            };

            foreach (string arg in BuildArgs(isTun))
                psi.ArgumentList.Add(arg);

            if (isTun)
            {
                // The runas verb needs shell execute, which is also why output cannot be
                // redirected and the log file is used instead.
                psi.UseShellExecute = true;
                psi.Verb = "runas";
            }
            else
            {
                psi.UseShellExecute = false;
            }

            try
            {
                // Exited events are enabled before Start so an immediate exit is still observed by
                // OnProcessExited.
                _process = new Process
                {
                    StartInfo = psi,
                    EnableRaisingEvents = true,
                };
                _process.Exited += OnProcessExited;
                _process.Start();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // The shown code reports this native error as the user declining elevation; the
                // process field is cleared so a later Connect is not blocked.
                _process = null;
                Fail("Administrator permission was not granted");
                return;
            }
            catch (Exception ex)
            {
                // Any other start failure also clears the field, leaving the manager able to
                // retry.
                _process = null;
                Fail("Failed to start pt-client: " + ex.Message);
                return;
            }

            // Polling starts only after a successful Start; the failure paths return before
            // creating a timer.
            StartLogPolling();
        }

        public void Disconnect()
        {
            // Set first so the Exited event that the kill causes is not treated as a crash.
            _intentionalDisconnect = true;
            StopProcess();
            SetState(TunnelState.Disconnected);
        }

        private void StopProcess()
        {
            // Usage is captured while the stats port is still known, before it is cleared further
            // down.
            UsageHistory.CaptureFromStatsPort(StatsPort);
            StopLogPolling();
            Process? proc = _process;
            // The field is cleared before killing so OnProcessExited sees a different current
            // process and returns without touching state.
            _process = null;
            if (proc != null)
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        // In tun mode the client was started elevated, so the kill goes through an
                        // elevated taskkill of the whole tree; otherwise the process tree is
                        // killed directly.
                        if (_config.Mode == "tun")
                            RunElevated("taskkill", $"/PID {proc.Id} /T /F");
                        else
                            proc.Kill(entireProcessTree: true);
                    }
                }
                catch { }
                finally { proc.Dispose(); }
            }
            // Unlike OnProcessExited, this does not change State; callers set Disconnected or
            // Failed themselves.
            CleanupLogFile();
            StatsPort = null;
            AssignedCidr = "";
            OverlayCidrs.Clear();
            Gateway = "";
        }

        private static void RunElevated(string fileName, string arguments)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                });
                // Waits at most 5 seconds; any start or wait error, including a declined elevation
                // prompt, is ignored.
                p?.WaitForExit(5000);
            }
            catch { }
        }

        private void OnProcessExited(object? sender, EventArgs e)
        {
            // Exited fires on a ThreadPool thread. Disposing the Process here could race with the
            // UI thread reading it, so all Process teardown stays on the UI thread. A process that
            // is no longer the current one was already torn down by StopProcess, and its late exit
            // must not touch the one started since.
            void finish()
            {
                // A stale exit from a client already replaced or stopped by StopProcess leaves the
                // current state untouched.
                if (!ReferenceEquals(sender, _process)) return;
                // One last read picks up the final lines the client wrote before exiting, such as
                // a refusal or token renewal.
                PollLogFile();
                UsageHistory.CaptureFromStatsPort(StatsPort);
                StopLogPolling();
                Process? proc = _process;
                _process = null;
                try { proc?.Dispose(); } catch { }
                CleanupLogFile();
                StatsPort = null;
                AssignedCidr = "";
                OverlayCidrs.Clear();
                Gateway = "";
                // An exit after a deliberate stop or refusal keeps the state set earlier; any
                // other exit is a failure.
                if (!_intentionalDisconnect)
                {
                    _consecutiveFailures++;
                    SetState(TunnelState.Failed);
                }
            }

            Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF application (dispatcher null) or when already on the UI thread, teardown
            // runs inline; otherwise it is queued.
            if (dispatcher == null || dispatcher.CheckAccess())
                finish();
            else
                dispatcher.BeginInvoke(new Action(finish));
        }

        private void StartLogPolling()
        {
            // PollLogFile reads only the bytes appended since the last pass (it tracks its own offset).
            _logPollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            // Ticks run on the UI thread, so HandleLogLine and every state change it makes happen
            // there too.
            _logPollTimer.Tick += (_, _) => PollLogFile();
            _logPollTimer.Start();
        }

        private void StopLogPolling()
        {
            _logPollTimer?.Stop();
            _logPollTimer = null;
        }

        private void PollLogFile()
        {
            // The file does not exist until the client creates it; polls before that return
            // quietly.
            if (_logFilePath == null || !File.Exists(_logFilePath)) return;
            try
            {
                // Write and Delete sharing let the client keep appending while this reader has the
                // file open.
                using var fs = new FileStream(_logFilePath, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                if (fs.Length <= _logFileOffset) return;
                fs.Seek(_logFileOffset, SeekOrigin.Begin);
                // Only whole lines are read: a line the client is still writing waits for the next
                // pass.
                var bytes = new byte[fs.Length - _logFileOffset];
                fs.ReadExactly(bytes);
                // Example: offset 100, length 150, last newline at index 39 of the 50 new bytes
                // gives end 40; lines up to byte 140 are handled and the 10-byte tail is read
                // again next pass. With no newline end is 0 and nothing is consumed.
                int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
                using var reader = new StreamReader(new MemoryStream(bytes, 0, end));
                string? line;
                // A refusal stops the process and drops the log file; the lines after it are not
                // read.
                while (_logFilePath != null && (line = reader.ReadLine()) != null)
                    HandleLogLine(line);
                // The offset only moves past complete lines, so a partly written line is never
                // split across two handlers.
                _logFileOffset += end;
            }
            catch (IOException) { }
        }

        // A token this client renewed in an earlier run can still be sitting in the handover file.
        // If it is not read, the client reconnects with the old token.
        private void TakeStrandedRenewedToken()
        {
            // The handover file is deleted when read, so a token is adopted only once.
            string? token = TakeRenewedToken(TokenHandoverPath());
            if (string.IsNullOrEmpty(token)) return;
            _config.Token = token;
            // Saved at once so the renewed token survives even if the app stops before the next
            // connect.
            ConfigStore.Save(_config);
            LogLineReceived?.Invoke(this, "✓ token renewed");
        }

        private static string? TokenHandoverPath()
        {
            string dir = ConfigStore.DataDir;
            // Falls back to the temp folder when no data directory is configured, so a path always
            // exists for -token-out.
            if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "token.new");
        }

        private static string? TakeRenewedToken(string? path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // The file is deleted even when it holds only whitespace; that case returns null
                // and the caller keeps its current token.
                string token = File.ReadAllText(path).Trim();
                File.Delete(path);
                // Any read or delete error also yields null rather than throwing into Connect or
                // the log handler.
                return string.IsNullOrEmpty(token) ? null : token;
            }
            catch { return null; }
        }

        private void HandleLogLine(string line)
        {
            // The client handed a renewed token off in a file: take it from there and persist it.
            int handoverIdx = line.IndexOf("TOKEN_RENEWED_FILE ", StringComparison.Ordinal);
            // The text after the marker is the path of a file the client wrote, read and deleted
            // through TakeRenewedToken.
            if (handoverIdx >= 0)
            {
                var handed = TakeRenewedToken(
                    line.Substring(handoverIdx + "TOKEN_RENEWED_FILE ".Length).Trim());
                if (!string.IsNullOrEmpty(handed))
                {
                    _config.Token = handed;
                    ConfigStore.Save(_config);
                }
                // Reported even when the file was missing or empty and no token was adopted.
                LogLineReceived?.Invoke(this, "✓ token renewed");
                return;
            }

            // A gateway refreshed the link token in a HELLO_ACK — adopt it and persist so the link
            // never goes stale while in use. Kept off the log view (consumed, not a log line).
            int renewedIdx = line.IndexOf("TOKEN_RENEWED ", StringComparison.Ordinal);
            if (renewedIdx >= 0)
            {
                // The token is the whole rest of the line after the marker; it is saved before
                // being used by any later connection.
                string renewed = line.Substring(renewedIdx + "TOKEN_RENEWED ".Length);
                if (!string.IsNullOrEmpty(renewed))
                {
                    _config.Token = renewed;
                    ConfigStore.Save(_config);
                }
                LogLineReceived?.Invoke(this, "✓ token renewed");
                return;
            }

            LogLineReceived?.Invoke(this, line);
            ParseTunAssignment(line);
            // Log-derived state goes through SetState, so the sampler follows it as well.
            if (LogState.StateForLogLine(line) is { } mapped)
                SetState(mapped);
            if (LogState.ProtectionFromLogLine(line) is { } secure)
                Unprotected = !secure;
            if (LogState.IsServerFull(line)) ServerFull = true;
            // Checked after IsServerFull, so a line that maps to Connected always ends with
            // ServerFull false.
            if (LogState.StateForLogLine(line) == TunnelState.Connected) ServerFull = false;
            if (LogState.RefusalForLogLine(line) is { } refusal)
            {
                // Each refusal handler stops the client and clears the log path, which ends the
                // read loop in PollLogFile; returning here skips the stats and address parsing.
                switch (refusal)
                {
                    case LogState.Refusal.EntitlementExpired: RejectExpiredEntitlement(); return;
                    case LogState.Refusal.DeviceRevoked: RejectRevokedDevice(); return;
                    case LogState.Refusal.AccessRevoked: RejectRevokedGuest(); return;
                }
            }
            // A fatal auth refusal means the saved token/identity is bad for good:
            // signing out is the only way forward.
            if (AuthService.IsFatalAuthFailure(line)) { RejectExpiredSession(); return; }

            if (line.IndexOf("stats: listening on ", StringComparison.Ordinal) >= 0 &&
                int.TryParse(line[(line.LastIndexOf(':') + 1)..].Trim(), out int p))
                StatsPort = p;

            // Overwritten by each line that carries an address, never cleared here.
            if (LogState.DeviceAddressForLogLine(line) is { } addr)
                DeviceAddress = addr;
        }

        private void ParseTunAssignment(string line)
        {
            // Overlay lines can arrive after the client has reported "connected":
            // track each overlay by the gateway it belongs to.
            if (LogState.ExtraOverlayForLogLine(line) is { } extra)
            {
                // A null CIDR means the gateway dropped its overlay, so the entry is removed;
                // otherwise it is added or replaced.
                var (host, overlayCidr) = extra;
                if (overlayCidr == null) OverlayCidrs.TryRemove(host, out _);
                else OverlayCidrs[host] = overlayCidr;
                // The dictionary instance itself is stable — publish anyway so
                // anything observing the whole thing refreshes.
                StateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Parse from the message rather than by position: the log line carries a timestamp ahead
            // of the level, so whitespace-splitting and indexing would read the wrong tokens.
            string? rest = RestAfter(line, "tun: connected — ") ?? RestAfter(line, "tun: seamless migration → ");
            // Only connect and migration lines go further; every other line leaves the addresses
            // alone.
            if (rest == null) return;
            _consecutiveFailures = 0;   // a working connection resets the retry/bootstrap ladder

            // Example: a rest of "X gw=Y extra" gives AssignedCidr X and Gateway Y; the first
            // field is always taken as the CIDR.
            string[] fields = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length == 0) return;
            string cidr = fields[0];
            string gateway = "";
            foreach (string f in fields)
                if (f.StartsWith("gw=", StringComparison.Ordinal)) { gateway = f.Substring(3); break; }

            // An unchanged pair raises no event, so repeated identical lines do not cause UI
            // refreshes.
            if (cidr == AssignedCidr && gateway == Gateway) return;
            AssignedCidr = cidr;
            // A line without a gw= field keeps the previously known gateway.
            if (!string.IsNullOrEmpty(gateway)) Gateway = gateway;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private static string? RestAfter(string line, string marker)
        {
            int idx = line.IndexOf(marker, StringComparison.Ordinal);
            // Returns everything after the first occurrence of the marker, or null when it is
            // absent.
            return idx < 0 ? null : line.Substring(idx + marker.Length);
        }

        private void CleanupLogFile()
        {
            if (_logFilePath != null)
            {
                // Deletion errors are ignored; the path and offset are reset either way, which
                // also stops PollLogFile from reading further.
                try { File.Delete(_logFilePath); } catch { }
            }
            _logFilePath = null;
            _logFileOffset = 0;
        }

        /// <summary>
        /// Called from Connect after _logFilePath is set; it may write secret files to disk and
        /// raise a log line as side effects.
        /// </summary>
        private List<string> BuildArgs(bool isTun)
        {
            TunnelConfig cfg = _config;
            var args = new List<string>
            {
                "-mode",      isTun ? "tun" : "socks",
                "-server",    cfg.Server,
                "-key",       cfg.KeyHex,
                "-socks",     cfg.SocksAddr,
                "-transport", cfg.Transport,
                "-obfs",      cfg.Obfs,
            };

            // Always a caller-owned path: that is what lets a rotated link token survive a crash
            // before Save() — the client hands it off itself.
            args.Add("-token-out");
            // The handover path is passed on every run, whatever credential is used, so the client
            // can always hand off a renewed token.
            args.Add(TokenHandoverPath() ?? "");

            if (isTun)
            {
                args.Add("-tun-dev");
                args.Add("PhantomTunnel");
                if (cfg.KillSwitch)     args.Add("-kill-switch");
                if (cfg.BlockTrackers)  args.Add("-block-trackers");
                if (!string.IsNullOrEmpty(cfg.BypassDomains))
                {
                    args.Add("-bypass-domains");
                    args.Add(cfg.BypassDomains);
                }
            }

            // A device key takes precedence over the token, so the presented credential matches
            // what the user actually chose.
            if (!string.IsNullOrEmpty(cfg.DeviceKeyHex))
            {
                // With a device key, the token and identity key are not passed at all; if the key
                // file cannot be written, no device credential is passed.
                string? deviceKeyPath = WriteDeviceKeyFile(cfg.DeviceKeyHex);
                if (deviceKeyPath != null) { args.Add("-device-key"); args.Add(deviceKeyPath); }
            }
            else if (!string.IsNullOrEmpty(cfg.Token))
            {
                // The token goes to the client through an owner-only file; only when that write
                // fails does it appear on the command line.
                string? tokenPath = WriteSecretFile("token.current", cfg.Token);
                if (tokenPath != null) { args.Add("-token-in"); args.Add(tokenPath); }
                else
                {
                    // Say so instead of silently putting the token on a command line.
                    LogLineReceived?.Invoke(this, "✗ could not write the token file — falling back to passing it as an argument");
                    args.Add("-token");
                    args.Add(cfg.Token);
                }
            }

            // The identity key path is passed whenever no device key is set, including runs with
            // neither token nor device key.
            if (string.IsNullOrEmpty(cfg.DeviceKeyHex))
            {
                args.Add("-identity-key");
                args.Add(IdentityKeyPath());
            }

            string authURL = cfg.EffectiveAuthURL();
            if (!string.IsNullOrEmpty(authURL))
            {
                args.Add("-auth-url");
                args.Add(authURL);
            }

            if (!string.IsNullOrEmpty(cfg.NetworkId))
            {
                args.Add("-network-id");
                args.Add(cfg.NetworkId);
            }
            string extras = cfg.ExtraNetworksFlag();
            if (!string.IsNullOrEmpty(extras))
            {
                args.Add("-extra-networks");
                args.Add(extras);
            }
            // Tells the gateway what kind of network the primary one is.
            string primaryKind = cfg.PrimaryKind();
            if (!string.IsNullOrEmpty(primaryKind))
            {
                args.Add("-network-kind");
                args.Add(primaryKind);
            }

            // Transport-specific options are added only for the matching transport name.
            if (cfg.Transport == "ws")
            {
                args.Add("-ws-path");
                args.Add(cfg.EffectiveWsPath());
            }

            if (cfg.Transport == "reality")
            {
                args.Add("-reality-public-key"); args.Add(cfg.RealityPublicKey);
                args.Add("-reality-short-id");   args.Add(cfg.RealityShortID);
                args.Add("-reality-server-name"); args.Add(cfg.RealityServerName);
                if (!string.IsNullOrEmpty(cfg.RealityFingerprint))
                { args.Add("-reality-fingerprint"); args.Add(cfg.RealityFingerprint); }
            }

            if (cfg.TlsEnabled) args.Add("-tls");
            // A key session never sends the token/identity, so it uses the same -key-first switch.
            if (cfg.KeyFirst || cfg.KeySession) args.Add("-key-first");
            if (cfg.TlsSkipVerify) args.Add("-tls-skip-verify");

            if (!string.IsNullOrEmpty(cfg.CoordUrl))
            {
                args.Add("-coord-url");
                args.Add(cfg.CoordUrl);
            }
            if (cfg.AllowManagedRoutes) args.Add("-allow-managed-routes");

            // Ephemeral: the client publishes the actual port in a "stats: listening on host:port" line
            // (parsed by HandleLogLine), so no fixed port is needed. 0 = pick any free port.
            args.Add("-stats-addr");
            // Port 0 asks the client for any free port; the real one arrives later through the
            // stats log line.
            args.Add("127.0.0.1:0");

            // The app version as major.minor.build.
            Version? appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (appVersion != null) { args.Add("-app-version"); args.Add(appVersion.ToString(3)); }

            args.Add("-log-file");
            args.Add(_logFilePath!);
            return args;
        }

        /// <summary>Device address from the local identity key, or null.</summary>
        public static string? LocalDeviceAddress()
        {
            // Any failure, such as a missing key file, returns null instead of throwing.
            try { return LogState.DeviceAddressFromIdentityKey(File.ReadAllText(IdentityKeyPath())); }
            catch (Exception) { return null; }
        }

        private static string IdentityKeyPath()
        {
            // The directory is created before the path is returned so the client can write the key
            // there.
            Directory.CreateDirectory(ConfigStore.DataDir);
            return Path.Combine(ConfigStore.DataDir, "identity.key");
        }

        private static string? WriteDeviceKeyFile(string deviceKeyHex)
            => WriteSecretFile("device.key", deviceKeyHex);

        private static string? WriteSecretFile(string name, string contents)
        {
            try
            {
                // Secret files go under the user's roaming application data folder, not the data
                // directory used for the identity key and handover file.
                string tunnelDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PhantomTunnel");
                Directory.CreateDirectory(tunnelDir);
                string path = Path.Combine(tunnelDir, name);
                File.WriteAllText(path, contents);
                // Owner-only: this file must not be world-readable.
                DeviceSigning.RestrictToOwner(path);
                // Null from this method tells callers the file was not usable; for the token that
                // means the argument fallback.
                return path;
            }
            catch { return null; }
        }

        private void Fail(string message)
        {
            // Messages are prefixed with ✗ so the log view can tell app failures from client
            // lines.
            LogLineReceived?.Invoke(this, "✗ " + message);
            SetState(TunnelState.Failed);
        }

        /// <summary>
        /// Access from this device was closed. The client will not reconnect on its own,
        /// so the app does not bounce between states either.
        /// </summary>
        private void RejectRevokedDevice()
        {
            // Fail runs first, so the state is Failed before the client is stopped; StopProcess
            // itself does not change State.
            Fail("Access from this device has been closed. If this is a mistake, contact support");
            // Marks the stop as deliberate so the resulting exit does not add to the failure
            // count.
            _intentionalDisconnect = true;
            StopProcess();
        }

        /// <summary>
        /// The access shared with this device was revoked by its owner; a new invitation
        /// can restore it.
        /// </summary>
        private void RejectRevokedGuest()
        {
            Fail("The access shared with you has been revoked. Ask for a new invitation");
            // The guest's device key is now dead; the next connection must go through
            // a new access key.
            if (!string.IsNullOrEmpty(_config.DeviceKeyHex))
            {
                // Only cleared when present, which avoids a needless save of an unchanged config.
                _config.DeviceKeyHex = "";
                ConfigStore.Save(_config);
            }
            _intentionalDisconnect = true;
            StopProcess();
            // Raised after the client is fully stopped so a handler returning to the login screen
            // finds no running process.
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }

        private void RejectExpiredEntitlement()
        {
            Fail("Your paid period has ended. Pay to connect again");
            _intentionalDisconnect = true;
            StopProcess();
            // Set after the stop so the flag reaches observers together with the Failed state and
            // a cleared connection.
            EntitlementExpired = true;
        }

        /// <summary>
        /// After consecutive failures, switch the saved server to another one from the cached
        /// bootstrap list for the current transport.
        /// </summary>
        private void TryBootstrapServer()
        {
            // Picks the first cached server for the current transport that differs, ignoring case,
            // from the saved one.
            string? next = Bootstrap.CachedServers(_config.Transport)
                .FirstOrDefault(s => !string.Equals(s, _config.Server, StringComparison.OrdinalIgnoreCase));
            // With no alternative the saved server stays as it is.
            if (string.IsNullOrEmpty(next)) return;

            LogLineReceived?.Invoke(this, "↺ Trying another server: " + next);
            // Saved immediately, so later connects keep using the rotated server.
            _config.Server = next;
            ConfigStore.Save(_config);
        }

        private void RejectExpiredSession()
        {
            Fail("Authentication rejected — sign in again");
            // The saved token/identity is no longer accepted. Forget it so the next connection is a
            // proper sign-in rather than retrying the same dead session forever.
            if (!string.IsNullOrEmpty(_config.Token) || _config.KeySession)
            {
                // KeySession is cleared as well as the token, since either one alone would lead
                // back to the same rejected session.
                _config.Token = "";
                _config.KeySession = false;
                ConfigStore.Save(_config);
            }
            _intentionalDisconnect = true;
            StopProcess();
            // Unlike RejectRevokedDevice, this also signals observers to send the user back to
            // sign-in.
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }

        private void SetState(TunnelState state)
        {
            // State is assigned before the sampler switch and the event, so handlers always read
            // the new value.
            State = state;
            // The bandwidth sampler only runs while there can be traffic.
            switch (LogState.SamplerActionFor(state))
            {
                case LogState.SamplerAction.Start: Bandwidth.Start(); break;
                case LogState.SamplerAction.Stop: Bandwidth.Stop(); break;
            }
            // Raised for every call, even when the state is unchanged.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Disposing stops any running client and leaves the state Disconnected.
        /// </summary>
        public void Dispose() => Disconnect();
    }
}

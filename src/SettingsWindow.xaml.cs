/*
 * Settings window that copies a TunnelConfig into form controls when constructed, lets the user
 * edit them, and on Save writes every field back, persists the config through ConfigStore, raises
 * ConfigSaved and closes. The network combo and the overlay toggles are different: they write into
 * the config as soon as they change, without waiting for Save. Bypass profiles are edited in
 * private copies (lists, change times and deletion markers), and SaveBypassProfilesInto moves them
 * into the config only during Save. Switching language rebuilds labels and combos in place. Two
 * suppress flags stop those rebuilds from re-entering the selection handlers.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PhantomTunnel;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The instance passed in by the host. Edits are applied to it directly, with no working copy.
    /// </summary>
    private readonly TunnelConfig _config;
    /// <summary>
    /// True while ApplyLanguage clears and refills LanguageCombo. Without it, the resulting
    /// SelectionChanged would call AppLanguage.Set and ApplyLanguage again from inside
    /// ApplyLanguage.
    /// </summary>
    private bool _suppressLang;
    /// <summary>
    /// True while RefreshBypassProfiles rebuilds the profile combo. Without it,
    /// OnBypassProfilePicked would treat the rebuild as a user pick and overwrite the domains box.
    /// </summary>
    private bool _suppressProfile;

    // «Профили перенаправления» самого приложения.
    private Dictionary<string, List<string>> _bypassProfiles = new();
    /// <summary>
    /// Last-change time per profile name, taken from BypassProfiles.NowMillis. PutBypassProfile
    /// bumps it only when the list really changes.
    /// </summary>
    private Dictionary<string, long> _bypassTimes = new();
    /// <summary>
    /// Deletion markers: profile name mapped to the time it was deleted. The marker is removed
    /// again when a profile of that name is saved or imported.
    /// </summary>
    private Dictionary<string, long> _bypassDeleted = new();
    /// <summary>
    /// An empty string means no profile is selected. Otherwise it holds the Tag of the chosen
    /// profile in BypassProfileCombo.
    /// </summary>
    private string _activeBypassProfile = "";

    /// <summary>Raised after a successful save, so the host can reconnect with the new config.</summary>
    public event EventHandler? ConfigSaved;

    /// <summary>
    /// InitializeComponent must run first so the controls exist before LoadFromConfig fills them.
    /// ApplyLanguage runs after loading so FillObfsCombo keeps the selection taken from the config.
    /// A null or empty deviceAddress hides the device section.
    /// </summary>
    public SettingsWindow(TunnelConfig config, string? deviceAddress = null)
    {
        InitializeComponent();
        _config = config;
        LoadFromConfig();
        ApplyLanguage();
        UpdateRealityVisibility();
        ShowDeviceAddress(deviceAddress);
    }

    /// <summary>
    /// The header and the box are hidden together. The address text is written only when there is
    /// one, so otherwise the text stays untouched.
    /// </summary>
    private void ShowDeviceAddress(string? addr)
    {
        bool has = !string.IsNullOrEmpty(addr);
        var v = has ? Visibility.Visible : Visibility.Collapsed;
        DeviceHeader.Visibility = v;
        DeviceBox.Visibility = v;
        if (has) DeviceAddressText.Text = addr!;
    }

    // ---- config <-> fields

    private void LoadFromConfig()
    {
        var c = _config;
        ServerBox.Text = c.Server;
        SocksAddrBox.Text = c.SocksAddr;

        // LoadNetworkCombo also builds the overlay toggles at its end.
        LoadNetworkCombo();
        // The console row is shown only when the config carries a console URL.
        FleetConsoleRow.Visibility =
            string.IsNullOrEmpty(c.FleetConsoleUrl) ? Visibility.Collapsed : Visibility.Visible;

        KeyHexBox.Password = c.KeyHex;
        TokenBox.Password = c.Token;
        AuthProxyPortBox.Text = c.AuthProxyPort ?? "";
        // Empty values fall back to defaults: "reality" for transport here, "none" for obfs and
        // "chrome" for fingerprint. A tag that matches no item makes SelectByTag pick the first
        // item.
        SelectByTag(TransportCombo, string.IsNullOrEmpty(c.Transport) ? "reality" : c.Transport);
        SelectByTag(ObfsCombo, string.IsNullOrEmpty(c.Obfs) ? "none" : c.Obfs);
        TlsCheck.IsChecked = c.TlsEnabled;
        TlsSkipVerifyCheck.IsChecked = c.TlsSkipVerify;
        RealityPublicKeyBox.Text = c.RealityPublicKey;
        RealityShortIdBox.Text = c.RealityShortID;
        RealityServerNameBox.Text = c.RealityServerName;
        SelectByTag(RealityFingerprintCombo, string.IsNullOrEmpty(c.RealityFingerprint) ? "chrome" : c.RealityFingerprint);
        CoordUrlBox.Text = c.CoordUrl;
        AllowManagedRoutesCheck.IsChecked = c.AllowManagedRoutes;
        KillSwitchCheck.IsChecked = c.KillSwitch;
        KeyFirstCheck.IsChecked = c.KeyFirst;
        BlockTrackersCheck.IsChecked = c.BlockTrackers;
        // Список редактируется с новой строки: одна строка = один сайт.
        BypassDomainsBox.Text = string.Join("\n",
            c.BypassDomains.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // The box holds the saved comma list split into lines: "a.com, ,b.com" becomes
        // "a.com\nb.com". The active profile is only re-selected in the combo, and
        // _suppressProfile keeps its list from replacing this text.
        LoadBypassProfiles();
    }

    /// <summary>Draws a toggle for each joined overlay; the toggle of the tunnel-level
    /// <see cref="TunnelConfig.NetworkId"/> stays disabled.</summary>
    private void LoadNetworkToggles()
    {
        var c = _config;
        // Cleared on every call, because the method runs again whenever the primary network
        // changes.
        NetworkToggles.Children.Clear();
        var joined = c.JoinedOverlays();
        bool any = joined.Count > 0;
        NetworkToggles.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        NetworkTogglesLabel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // With nothing joined, both the label and the panel stay collapsed.
        if (!any) return;
        foreach (var o in joined)
        {
            // Each handler below captures this id, so every toggle acts on its own overlay.
            string id = o.Id;
            var cb = new CheckBox
            {
                Content = (string.IsNullOrEmpty(o.Name) ? id : o.Name) + " — " + TunnelConfig.KindDescription(o.Kind),
                IsChecked = c.IsOverlayActive(id),
                IsEnabled = id != c.NetworkId,
                Margin = new Thickness(0, 2, 0, 2),
            };
            // Toggles change the config immediately, not at Save. Closing the window without
            // saving still leaves the change in the in-memory config.
            cb.Checked += (_, _) => _config.SetExtraEnabled(id, true);
            cb.Unchecked += (_, _) => _config.SetExtraEnabled(id, false);
            NetworkToggles.Children.Add(cb);
        }
    }

    /// <summary>
    /// The "No network" item has tag "", which is not null, so SelectPrimary("") is called for it.
    /// Tag is null only when nothing is selected. The toggles are rebuilt afterwards so the newly
    /// primary overlay becomes the disabled one.
    /// </summary>
    private void OnNetworkChanged(object sender, SelectionChangedEventArgs e)
    {
        var tag = TagOf(NetworkCombo);
        if (tag != null)
        {
            _config.SelectPrimary(tag);
            LoadNetworkToggles();
        }
    }

    private void LoadNetworkCombo()
    {
        var c = _config;
        // The row is hidden when the config has no networks, but the combo is still filled.
        NetworkRow.Visibility = c.Networks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        NetworkCombo.Items.Clear();
        // The empty tag on this first entry stands for "no network".
        NetworkCombo.Items.Add(new ComboBoxItem
        {
            Content = "No network (default) — plain VPN",
            Tag = "",
        });
        // Only internet-capable overlays can be picked as primary, while the toggles list every
        // joined overlay.
        foreach (var o in c.InternetCapableOverlays())
        {
            string label = string.IsNullOrEmpty(o.Name) ? o.Id : o.Name;
            NetworkCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{label} — {TunnelConfig.KindDescription(o.Kind)}",
                Tag = o.Id,
                ToolTip = o.Id,
            });
        }
        // A null NetworkId selects the empty-tag entry.
        SelectByTag(NetworkCombo, c.NetworkId ?? "");
        LoadNetworkToggles();
    }

    /// <summary>Open the Fleet Console, passing a token when one is already known; otherwise
    /// fetch a one-time ticket from the auth-proxy and put <c>#ticket=</c> in the fragment instead.
    /// A failed fetch just opens the page without either — the user can still sign in there.</summary>
    private async void OnFleetConsole(object sender, RoutedEventArgs e)
    {
        var url = _config.FleetConsoleUrl;
        // Only absolute http or https URLs get past these checks. Anything else returns silently,
        // before shell execution is reached.
        if (string.IsNullOrEmpty(url)) return;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var consoleUri) ||
            (consoleUri.Scheme != Uri.UriSchemeHttp && consoleUri.Scheme != Uri.UriSchemeHttps)) return;
        // The token goes in escaped, as a URL fragment: a token "a b" yields "#token=a%20b".
        if (!string.IsNullOrEmpty(_config.Token))
        {
            url += "#token=" + Uri.EscapeDataString(_config.Token);
        }
        else
        {
            try
            {
                // Uses the config's current values, not unsaved edits still in the form, because
                // OnSave has not run yet.
                var ticket = await AuthService.ConsoleTicketAsync(
                    _config.Server, _config.TlsEnabled,
                    _config.EffectiveAuthProxyPort(), _config.TlsSkipVerify);
                url += "#ticket=" + Uri.EscapeDataString(ticket);
            }
            catch
            {
                /* No ticket — the console loads and asks the user to sign in. */
            }
        }
        // UseShellExecute set to true lets the operating system open the URL with the default
        // browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void UpdateRealityVisibility()
    {
        // Falls back to the config's transport when the combo has no selection.
        var t = TagOf(TransportCombo) ?? _config.Transport;
        RealityPanel.Visibility = t == "reality" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnTransportChanged(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing before the window is loaded. The constructor's own call sets the initial
        // visibility.
        if (IsLoaded) UpdateRealityVisibility();
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes caused by ApplyLanguage's own rebuild.
        if (_suppressLang) return;
        var tag = TagOf(LanguageCombo);
        if (tag == null) return;
        AppLanguage.Set(tag);
        ApplyLanguage();
    }

    /// <summary>Applies the selected UI language to this window's static text.</summary>
    private void ApplyLanguage()
    {
        // Held until the end of the method, so the combo rebuild below does not re-enter
        // OnLanguageChanged.
        _suppressLang = true;

        // Title (C#-set, not a XAML attribute).
        Title = Loc.T("Phantom Tunnel — Settings");

        LanguageHeader.Text = Loc.T("LANGUAGE");
        LanguageLabel.Text = Loc.T("Language");

        // Language combo: re-select by the stored choice so the native names stay.
        var stored = AppLanguage.Stored;
        LanguageCombo.Items.Clear();
        LanguageCombo.Items.Add(new ComboBoxItem { Content = Loc.T("System"), Tag = "system" });
        LanguageCombo.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
        LanguageCombo.Items.Add(new ComboBoxItem { Content = "Русский", Tag = "ru" });
        // Restores the stored choice, such as "system", after the items are recreated.
        SelectByTag(LanguageCombo, stored);

        ConnectionHeader.Text = Loc.T("CONNECTION");
        ServerLabel.Text = Loc.T("Server");
        SocksLabel.Text = Loc.T("SOCKS listen");
        NetworkLabel.Text = Loc.T("Network");
        FleetConsoleLabel.Text = Loc.T("Fleet Console");
        FleetConsoleButton.Content = Loc.T("Fleet Console");
        // Advanced (auto-configured) expander
        AdvancedExpander.Header = Loc.T("Advanced (auto-configured)");
        AdvancedHint.Text = Loc.T(
            "Set automatically by the server after Sign In. Only edit these by hand for a manual/no-login setup (e.g. a static key with no auth-service).");
        KeyHexLabel.Text = Loc.T("Encryption key");
        TokenLabel.Text = Loc.T("Token");
        AuthProxyPortLabel.Text = Loc.T("Auth proxy port");
        TransportLabel.Text = Loc.T("Transport");
        ObfsLabel.Text = Loc.T("Obfs");
        // Refilled so the "None" label follows the new language.
        FillObfsCombo();
        TlsCheck.Content = Loc.T("TLS");
        TlsSkipVerifyCheck.Content = Loc.T("Skip TLS verification (dev only)");
        PublicKeyLabel.Text = Loc.T("Public key");
        ShortIdLabel.Text = Loc.T("Short ID");
        RealityServerNameLabel.Text = Loc.T("Server name");
        FingerprintLabel.Text = Loc.T("Fingerprint");

        RoutingHeader.Text = Loc.T("ROUTING");
        CoordUrlLabel.Text = Loc.T("Coord URL");
        AllowManagedRoutesCheck.Content = Loc.T("Apply Coord Routes");
        KillSwitchCheck.Content = Loc.T("Kill Switch");
        KeyFirstCheck.Content = Loc.T("Key First");
        BlockTrackersCheck.Content = Loc.T("Block Trackers (requires server support)");

        BypassHeader.Text = Loc.T("BYPASS VPN");
        BypassHint.Text = Loc.T(
            "Traffic to these domains goes direct, outside the VPN — for services that misbehave from a foreign exit IP (e.g. Ozon). One per line.");

        // Bypass profiles: buttons, and the combo's «no profile» entry.
        BypassProfileLabel.Text = Loc.T("Profile");
        BypassListToggle.Content = Loc.T("Show list ▾");
        BypassProfileDeleteButton.Content = Loc.T("Delete profile");
        BypassProfileSaveButton.Content = Loc.T("Save as profile");
        BypassProfileExportButton.Content = Loc.T("Export…");
        BypassProfileImportButton.Content = Loc.T("Import…");
        // Only the first entry is relabeled; the other entries are user-chosen profile names. The
        // count check covers a combo that has not been filled yet.
        if (BypassProfileCombo.Items.Count > 0 && BypassProfileCombo.Items[0] is ComboBoxItem empty)
            empty.Content = Loc.T("No profile");

        SaveButton.Content = Loc.T("Save");

        _suppressLang = false;
    }

    /// <summary>Fills the obfs combo with localized labels, keeping the selection.</summary>
    private void FillObfsCombo()
    {
        // Reads the current selection before clearing, so an unsaved choice survives a language
        // switch. With no selection it uses the config value, and empty becomes "none". Only
        // "None" is localized.
        var selected = TagOf(ObfsCombo) ?? _config.Obfs;
        ObfsCombo.Items.Clear();
        ObfsCombo.Items.Add(new ComboBoxItem { Content = Loc.T("None"), Tag = "none" });
        ObfsCombo.Items.Add(new ComboBoxItem { Content = "Padding", Tag = "padding" });
        ObfsCombo.Items.Add(new ComboBoxItem { Content = "Adaptive", Tag = "adaptive" });
        ObfsCombo.Items.Add(new ComboBoxItem { Content = "Noise", Tag = "noise" });
        SelectByTag(ObfsCombo, string.IsNullOrEmpty(selected) ? "none" : selected);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var c = _config;
        // Text fields are trimmed before they are stored.
        c.Server = ServerBox.Text.Trim();
        c.SocksAddr = SocksAddrBox.Text.Trim();
        c.KeyHex = KeyHexBox.Password.Trim();
        c.Token = TokenBox.Password.Trim();
        var authProxyPort = AuthProxyPortBox.Text.Trim();
        // An empty port is stored as null rather than as an empty string.
        c.AuthProxyPort = string.IsNullOrEmpty(authProxyPort) ? null : authProxyPort;
        // A combo with no selection keeps the previous value.
        c.Transport = TagOf(TransportCombo) ?? c.Transport;
        c.Obfs = TagOf(ObfsCombo) ?? c.Obfs;
        c.TlsEnabled = TlsCheck.IsChecked == true;
        c.TlsSkipVerify = TlsSkipVerifyCheck.IsChecked == true;
        c.RealityPublicKey = RealityPublicKeyBox.Text.Trim();
        c.RealityShortID = RealityShortIdBox.Text.Trim();
        c.RealityServerName = RealityServerNameBox.Text.Trim();
        // The fingerprint falls back to "chrome", like the load path.
        c.RealityFingerprint = TagOf(RealityFingerprintCombo) ?? "chrome";
        c.CoordUrl = CoordUrlBox.Text.Trim();
        c.AllowManagedRoutes = AllowManagedRoutesCheck.IsChecked == true;
        c.KillSwitch = KillSwitchCheck.IsChecked == true;
        c.KeyFirst = KeyFirstCheck.IsChecked == true;
        c.BlockTrackers = BlockTrackersCheck.IsChecked == true;
        // Профили обхода — в конфиг вместе с остальным, затем сохранение.
        SaveBypassProfilesInto(c);
        // Persisting comes before the event, so a host reacting to ConfigSaved sees the saved
        // state. If Save throws, neither the event nor Close happens.
        ConfigStore.Save(c);
        ConfigSaved?.Invoke(this, EventArgs.Empty);
        Close();
    }

    /// <summary>
    /// Selects the first item whose Tag string equals tag. Otherwise it selects index 0, and an
    /// empty combo is left untouched. For example, "padding" missing from a list selects its first
    /// item. Non-string tags never match.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tag)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if ((item.Tag as string) == tag)
            {
                combo.SelectedItem = item;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Null when nothing is selected or the item's Tag is not a string.
    /// </summary>
    private static string? TagOf(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    // ---- «Профили перенаправления» (приложения).

    /// <summary>Загружает профили из конфига в редактор и наполняет список.</summary>
    private void LoadBypassProfiles()
    {
        // Deep-copies the lists and copies both dictionaries, so edits leave the config alone
        // until SaveBypassProfilesInto.
        _bypassProfiles = _config.BypassProfiles.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        _bypassTimes = new Dictionary<string, long>(_config.BypassProfileTimes);
        _bypassDeleted = new Dictionary<string, long>(_config.BypassProfileDeleted);
        // A stored active name whose profile no longer exists becomes "".
        _activeBypassProfile = _bypassProfiles.ContainsKey(_config.ActiveBypassProfile) ? _config.ActiveBypassProfile : "";
        RefreshBypassProfiles();
    }

    /// <summary>Наполняет combo и кнопки профилей.</summary>
    private void RefreshBypassProfiles()
    {
        _suppressProfile = true;
        BypassProfileCombo.Items.Clear();
        BypassProfileCombo.Items.Add(new ComboBoxItem { Content = Loc.T("No profile"), Tag = "" });
        // Listed in the order returned by BypassProfiles.Names.
        foreach (var name in BypassProfiles.Names(_bypassProfiles))
            BypassProfileCombo.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        SelectByTag(BypassProfileCombo, _activeBypassProfile);
        // Delete needs a selected profile, and export needs at least one profile.
        BypassProfileDeleteButton.IsEnabled = _activeBypassProfile.Length > 0;
        BypassProfileExportButton.IsEnabled = _bypassProfiles.Count > 0;
        _suppressProfile = false;
    }

    private void OnBypassProfilePicked(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressProfile) return;
        string sel = TagOf(BypassProfileCombo) ?? "";
        BypassProfileNote.Text = "";
        // Picking a profile replaces the domains text. Picking "No profile" keeps the text but
        // detaches it, so Save then writes it only to BypassDomains.
        if (sel.Length > 0 && _bypassProfiles.TryGetValue(sel, out var list))
            BypassDomainsBox.Text = string.Join("\n", list);
        _activeBypassProfile = sel;
        BypassProfileDeleteButton.IsEnabled = sel.Length > 0;
    }

    private void OnBypassProfileDelete(object sender, RoutedEventArgs e)
    {
        if (_activeBypassProfile.Length == 0) return;
        _bypassProfiles.Remove(_activeBypassProfile);
        _bypassTimes.Remove(_activeBypassProfile);
        // Besides removing the profile, this records the deletion time, which Save carries into
        // the config.
        _bypassDeleted[_activeBypassProfile] = BypassProfiles.NowMillis();
        _activeBypassProfile = "";
        RefreshBypassProfiles();
    }

    private void OnBypassProfileSave(object sender, RoutedEventArgs e)
    {
        string name = (BypassProfileNameBox.Text ?? "").Trim();
        if (name.Length == 0)
        {
            BypassProfileNote.Text = Loc.T("Type a name for the profile, e.g. Russia.");
            return;
        }
        // The current box text is stored under the typed name and replaces any profile of that
        // name. It stays in memory until Save.
        var list = BypassProfiles.ParseList(BypassDomainsBox.Text);
        PutBypassProfile(name, list);
        _activeBypassProfile = name;
        BypassProfileNameBox.Text = "";
        BypassProfileNote.Text = Loc.F("Saved as “{0}” — press Save to keep it.", name);
        RefreshBypassProfiles();
    }

    /// <summary>Объединяет профили из текста в память.</summary>
    private void ImportBypassProfiles(string json)
    {
        try
        {
            // Import merges into _bypassProfiles in place and returns the names it changed. Each
            // changed name gets a fresh time and loses any deletion marker.
            var changed = BypassProfiles.Import(_bypassProfiles, json);
            foreach (var n in changed)
            {
                _bypassTimes[n] = BypassProfiles.NowMillis();
                _bypassDeleted.Remove(n);
            }
            // If the active profile was among them, the box is refreshed to its imported list.
            if (changed.Contains(_activeBypassProfile))
                BypassDomainsBox.Text = string.Join("\n", _bypassProfiles[_activeBypassProfile]);
            BypassProfileNote.Text = Loc.F("Profiles imported: {0} — press Save to keep them.", changed.Count);
            RefreshBypassProfiles();
        }
        catch (Exception ex)
        {
            // Any failure is shown as a note instead of propagating.
            BypassProfileNote.Text = Loc.F("Import failed: {0}", ex.Message);
        }
    }

    /// <summary>Переносит текст поля и профили в конфиг перед сохранением.</summary>
    private void SaveBypassProfilesInto(TunnelConfig cfg)
    {
        var list = BypassProfiles.ParseList(BypassDomainsBox.Text);
        // The box is stored back in comma form: lines "a.com" and "b.com" become "a.com,b.com".
        cfg.BypassDomains = string.Join(",", list);
        // Edits made to the box while a profile is active are written into that profile as well.
        if (_activeBypassProfile.Length > 0 && _bypassProfiles.ContainsKey(_activeBypassProfile))
            PutBypassProfile(_activeBypassProfile, list);
        // The config receives the window's own dictionaries.
        cfg.BypassProfiles = _bypassProfiles;
        cfg.BypassProfileTimes = _bypassTimes;
        cfg.BypassProfileDeleted = _bypassDeleted;
        cfg.ActiveBypassProfile = _activeBypassProfile;
    }

    /// <summary>Кладёт профиль так, чтобы метка менялась только при реальном изменении: resolve
    /// сверяет копии, и лишняя метка затерла бы правку с другого узла.</summary>
    private void PutBypassProfile(string name, List<string> list)
    {
        // For example, an unchanged list whose time already exists keeps its old time. A new name,
        // a changed list or a missing time gets the current time.
        if (!_bypassProfiles.TryGetValue(name, out var cur) || !cur.SequenceEqual(list) || !_bypassTimes.ContainsKey(name))
            _bypassTimes[name] = BypassProfiles.NowMillis();
        _bypassProfiles[name] = list;
        _bypassDeleted.Remove(name);
    }

    /// <summary>«Экспорт…»: текущие профили в JSON-файл.</summary>
    private void OnBypassProfileExport(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            FileName = "phantom-profiles.json",
            DefaultExt = ".json",
            Filter = "JSON (*.json)|*.json",
        };
        // A cancelled dialog changes nothing.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Write errors are caught and shown in the note.
            File.WriteAllText(dlg.FileName, BypassProfiles.Export(_bypassProfiles));
            BypassProfileNote.Text = Loc.F("Profiles exported: {0}", _bypassProfiles.Count);
        }
        catch (Exception ex)
        {
            BypassProfileNote.Text = Loc.F("Export failed: {0}", ex.Message);
        }
    }

    /// <summary>«Импорт…»: профили из JSON-файла, объединение с текущими.</summary>
    private void OnBypassProfileImport(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "JSON (*.json)|*.json" };
        if (dlg.ShowDialog(this) != true) return;
        string json;
        // Read errors are shown and stop the import before any merging.
        try { json = File.ReadAllText(dlg.FileName); }
        catch (Exception ex) { BypassProfileNote.Text = Loc.F("Import failed: {0}", ex.Message); return; }
        ImportBypassProfiles(json);
    }

    /// <summary>Раскрыть/свернуть список глобальных сайтов.</summary>
    private void OnBypassListToggle(object sender, RoutedEventArgs e)
    {
        // The new state is the opposite of the box's current visibility.
        bool show = BypassDomainsBox.Visibility != Visibility.Visible;
        BypassDomainsBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        BypassGlobalPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        BypassListToggle.Content = Loc.T(show ? "Collapse ▴" : "Show list ▾");
        // The global list is rendered only when it is being shown.
        if (show) RenderGlobal();
    }

    /// <summary>Рисует глобальные сайты готового списка страны вместе со своими.</summary>
    private void RenderGlobal()
    {
        BypassGlobalPanel.Children.Clear();
        // The country comes from the active profile and the config. An empty country leaves the
        // panel blank.
        string country = BypassProfiles.ListCountry(_activeBypassProfile, _config.BypassBaseLists, _config.BypassCountry);
        if (country.Length == 0) return;
        var bl = _config.BypassBaseLists.FirstOrDefault(b => b.Country == country);
        string name = bl?.Name ?? country;
        // A missing base list yields an empty set, and the heading falls back to the country code.
        var baseSet = new HashSet<string>(bl?.Domains ?? new());
        var mine = BypassProfiles.ParseList(BypassDomainsBox.Text ?? "");
        _config.BypassSuggested.TryGetValue(country, out var bs);
        // Only the "site" entry of the country's suggestions is used.
        var suggested = new HashSet<string>(bs != null && bs.TryGetValue("site", out var ss) ? ss : new());
        bool canEdit = _config.BypassCanEditBase;
        BypassGlobalPanel.Children.Add(new TextBlock
        {
            Text = canEdit ? Loc.F("Everyone: the ready-made list “{0}”", name) : Loc.F("Suggest for the ready-made list “{0}”", name),
            FontSize = 11,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 2),
        });
        // Own and base sites are merged, listed once each and sorted.
        foreach (var site in mine.Concat(baseSet).Distinct().OrderBy(x => x))
        {
            var box = new CheckBox
            {
                Content = site,
                IsChecked = canEdit ? baseSet.Contains(site) : baseSet.Contains(site) || suggested.Contains(site),
                IsEnabled = canEdit || !baseSet.Contains(site),
            };
            box.Click += async (_, _) =>
            {
                bool on = box.IsChecked == true;
                // Disabled while the request runs, so repeated clicks do not send overlapping
                // requests.
                box.IsEnabled = false;
                bool ok = await GlobalColumn.SetAsync(_config, country, name, site, on);
                // For example, a user without edit rights who checks a site that is not in the
                // base list gets "Suggested" when the request succeeds.
                BypassProfileNote.Text = !ok
                    ? Loc.T("That did not go through. Check the connection and try again.")
                    : !canEdit && on ? Loc.T("Suggested — the administrator decides.") : "";
                // Redraws every box from the config, which also restores each box's enabled state.
                RenderGlobal();
            };
            BypassGlobalPanel.Children.Add(box);
        }
    }
}

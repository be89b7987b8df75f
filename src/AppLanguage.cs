using System.Globalization;
using System.IO;

namespace PhantomTunnel;

/// <summary>The app's interface language: follows the OS by default, or English or Russian on demand,
/// remembered between sessions in a small file next to the config.</summary>
internal static class AppLanguage
{
    public const string System = "system";
    public const string English = "en";
    public const string Russian = "ru";

    static readonly string FilePath = Path.Combine(ConfigStore.DataDir, "language.txt");

    /// <summary>"system" (follow the OS language), "en" or "ru".</summary>
    public static string Stored { get; private set; } = System;

    // The OS culture, captured before ApplyCulture() replaces the thread cultures with an explicit one
    // — otherwise there would be no way back to "system" without restarting the app.
    private static CultureInfo _osUi = CultureInfo.CurrentUICulture;
    private static CultureInfo _osCulture = CultureInfo.CurrentCulture;

    /// <summary>
    /// Under "system", Russian is used only when the OS UI language is Russian; an OS set to uk-UA,
    /// for example, gets English.
    /// </summary>
    public static bool IsRu
        => Stored == Russian || (Stored == System && _osUi.TwoLetterISOLanguageName == Russian);

    /// <summary>Raised after the language changes.</summary>
    public static event Action? Changed;

    /// <summary>Reads the saved choice and applies it to the thread cultures. Called once from
    /// App.OnStartup, before any window is constructed.</summary>
    public static void Load()
    {
        // Captured again here, just before ApplyCulture first replaces the thread cultures.
        _osUi = CultureInfo.CurrentUICulture;
        _osCulture = CultureInfo.CurrentCulture;
        try
        {
            if (File.Exists(FilePath))
            {
                var stored = File.ReadAllText(FilePath).Trim().ToLowerInvariant();
                // Any other file content is ignored, and the choice stays "system".
                if (stored == English || stored == Russian || stored == System)
                    Stored = stored;
            }
        }
        catch { /* unreadable prefs — keep the default */ }
        ApplyCulture();
    }

    /// <summary>Saves the choice, applies it and raises Changed. An unknown tag means "system".</summary>
    public static void Set(string tag)
    {
        if (tag != English && tag != Russian && tag != System) tag = System;
        // Choosing the current language writes nothing and raises no Changed.
        if (tag == Stored) return;
        Stored = tag;
        try
        {
            Directory.CreateDirectory(ConfigStore.DataDir);
            // A failed write is swallowed. The language still changes for this session, but the
            // next start reads whatever the file held before.
            File.WriteAllText(FilePath, tag);
        }
        catch { }
        ApplyCulture();
        Changed?.Invoke();
    }

    /// <summary>System restores the OS cultures captured in Load; an explicit tag pins the culture on
    /// every thread.</summary>
    static void ApplyCulture()
    {
        var culture = Stored == System ? _osUi : new CultureInfo(Stored);
        if (Stored == System)
        {
            // Clearing the defaults lets threads created later fall back to the OS culture again.
            CultureInfo.DefaultThreadCurrentUICulture = null;
            CultureInfo.DefaultThreadCurrentCulture = null;
            CultureInfo.CurrentUICulture = _osUi;
            CultureInfo.CurrentCulture = _osCulture;
        }
        else
        {
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
        }
    }
}

using System.IO;
using System.Text.Json;

namespace PhantomTunnel;

/// <summary>Reads and writes the config file in the app's data folder.</summary>
public static class ConfigStore
{
    /// <summary>ApplicationData/PhantomTunnel: the config and every file kept beside it.</summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhantomTunnel");

    static string FilePath => Path.Combine(DataDir, "config.json");

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The saved config, or the defaults when the file is missing or unreadable.</summary>
    public static TunnelConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<TunnelConfig>(File.ReadAllText(FilePath), Json) ?? new TunnelConfig();
        }
        catch (Exception ex) { Console.Error.WriteLine("config: " + ex.Message); }
        return new TunnelConfig();
    }

    public static void Save(TunnelConfig config)
    {
        Directory.CreateDirectory(DataDir);
        // Written beside the file and moved over it, so a crash mid-write leaves the old one.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(config, Json));
        // It holds the token and keys.
        DeviceSigning.RestrictToOwner(temp);
        File.Move(temp, FilePath, overwrite: true);
    }
}

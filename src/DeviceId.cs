using System.IO;

namespace PhantomTunnel;

/// <summary>A random id for this install, made once and kept in the data folder.</summary>
internal static class DeviceId
{
    public static string LoadOrCreate()
    {
        var path = Path.Combine(ConfigStore.DataDir, "device-id");
        try
        {
            var saved = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (saved.Length > 0) return saved;
        }
        catch (IOException) { }
        var id = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(ConfigStore.DataDir);
            File.WriteAllText(path, id);
        }
        catch (IOException) { }
        return id;
    }
}

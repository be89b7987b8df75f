using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PhantomTunnel;

/// <summary>Remembers the password per email in the data folder, protected for the current
/// Windows user with the data protection API; off Windows nothing is kept.</summary>
internal static class CredentialStore
{
    static readonly object Gate = new();
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PhantomTunnel credentials");

    static string FilePath => Path.Combine(ConfigStore.DataDir, "credentials.json");

    /// <summary>The saved password for email, or null when there is none or it cannot be read.</summary>
    public static Task<string?> TryLoadAsync(string email) => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            if (!Read().TryGetValue(Key(email), out var sealedText)) return null;
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(sealedText), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception) { return null; }
    });

    /// <summary>Keeps the password for email; a failure leaves nothing saved and is only logged.</summary>
    public static void Save(string email, string password)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var sealedText = Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser));
            lock (Gate)
            {
                var all = Read();
                all[Key(email)] = sealedText;
                Directory.CreateDirectory(ConfigStore.DataDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
                DeviceSigning.RestrictToOwner(FilePath);
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("credentials: " + ex.Message); }
    }

    static string Key(string email) => email.Trim().ToLowerInvariant();

    static Dictionary<string, string> Read()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
            }
            catch (Exception) { }
            return new();
        }
    }
}

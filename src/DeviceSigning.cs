using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace PhantomTunnel;

/// <summary>This device's identity key and the signatures made with it.</summary>
internal static class DeviceSigning
{
    static readonly object Gate = new();

    static string IdentityKeyPath => Path.Combine(ConfigStore.DataDir, "identity.key");

    /// <summary>The key in DataDir/identity.key (the file pt-client gets as -identity-key); made and saved when missing.</summary>
    public static DeviceKey IdentityKey()
    {
        lock (Gate)
        {
            var saved = File.Exists(IdentityKeyPath) ? File.ReadAllText(IdentityKeyPath).Trim() : "";
            var key = DeviceKey.LoadOrCreate(saved);
            if (key.ExportPrivateHex() != saved.ToLowerInvariant())
            {
                Directory.CreateDirectory(ConfigStore.DataDir);
                File.WriteAllText(IdentityKeyPath, key.ExportPrivateHex());
                RestrictToOwner(IdentityKeyPath);
            }
            return key;
        }
    }

    /// <summary>
    /// The Phantom-Device header: "public key hex.unix seconds.base64 signature", the signature
    /// over method, path and query, timestamp and the body's SHA-256 hex, one per line. Null when
    /// no key can be had.
    /// </summary>
    public static string? HeaderFor(string method, Uri uri, byte[]? body)
    {
        try
        {
            var key = IdentityKey();
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var hash = Convert.ToHexString(SHA256.HashData(body ?? [])).ToLowerInvariant();
            var sig = key.Sign(Encoding.UTF8.GetBytes($"{method.ToUpperInvariant()}\n{uri.PathAndQuery}\n{ts}\n{hash}"));
            return $"{key.PublicKeyHex}.{ts}.{Convert.ToBase64String(sig)}";
        }
        catch (Exception) { return null; }
    }

    /// <summary>Owner-only access: an ACL for the current user alone on Windows, mode 600 elsewhere.</summary>
    public static void RestrictToOwner(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var acl = new FileSecurity();
                acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                acl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,
                    FileSystemRights.FullControl, AccessControlType.Allow));
                new FileInfo(path).SetAccessControl(acl);
            }
            else
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception ex) { Console.Error.WriteLine("restrict " + path + ": " + ex.Message); }
    }

    /// <summary>This device's proof that it revokes itself: its public key and a signature over
    /// "phantom-self-revoke\n{public key}"; null when no key can be had.</summary>
    public static SelfRevokeQueue.Item? SelfRevokeProof()
    {
        try
        {
            var key = IdentityKey();
            var sig = key.Sign(Encoding.UTF8.GetBytes("phantom-self-revoke\n" + key.PublicKeyHex));
            return new SelfRevokeQueue.Item(key.PublicKeyHex, Convert.ToBase64String(sig));
        }
        catch (Exception) { return null; }
    }
}

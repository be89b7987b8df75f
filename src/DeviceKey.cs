using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace PhantomTunnel;

/// <summary>An Ed25519 key kept as 128 hex characters: the 32-byte seed, then the 32-byte public key.</summary>
public sealed class DeviceKey
{
    readonly Ed25519PrivateKeyParameters _private;
    readonly byte[] _public;

    DeviceKey(Ed25519PrivateKeyParameters key)
    {
        _private = key;
        _public = key.GeneratePublicKey().GetEncoded();
    }

    /// <summary>The key the hex holds, or a new one when it is empty or malformed.</summary>
    public static DeviceKey LoadOrCreate(string? hex)
    {
        var trimmed = (hex ?? "").Trim();
        if (trimmed.Length == 128)
        {
            try { return new DeviceKey(new Ed25519PrivateKeyParameters(Convert.FromHexString(trimmed), 0)); }
            catch (FormatException) { }
        }
        return new DeviceKey(new Ed25519PrivateKeyParameters(new SecureRandom()));
    }

    public string PublicKeyHex => Convert.ToHexString(_public).ToLowerInvariant();

    /// <summary>Seed then public key, the layout LoadOrCreate reads back.</summary>
    public string ExportPrivateHex() =>
        (Convert.ToHexString(_private.GetEncoded()) + Convert.ToHexString(_public)).ToLowerInvariant();

    public byte[] Sign(byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>False on a wrong signature and on malformed input alike.</summary>
    public static bool VerifySignature(string publicKeyHex, byte[] data, byte[] signature)
    {
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromHexString(publicKeyHex.Trim()), 0));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(signature);
        }
        catch (Exception) { return false; }
    }
}

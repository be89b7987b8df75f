/*
 * Tests DeviceKey signing and verification, and the request header and self-revoke proof
 * DeviceSigning builds from the identity key.
 */
using System.Security.Cryptography;
using System.Text;

namespace PhantomTunnel.Tests;

public class DeviceKeyTests
{
    [Fact]
    public void A_signature_verifies_and_a_changed_byte_does_not()
    {
        var key = DeviceKey.LoadOrCreate("");
        // Private hex is accepted in upper case and loads the same key.
        var again = DeviceKey.LoadOrCreate(key.ExportPrivateHex().ToUpperInvariant());
        Assert.Equal(key.PublicKeyHex, again.PublicKeyHex);
        var data = Encoding.UTF8.GetBytes("hello");
        var sig = again.Sign(data);
        Assert.True(DeviceKey.VerifySignature(key.PublicKeyHex, data, sig));
        // Flipping one bit of the signature must make it fail; an unparsable public key also gives
        // false rather than throwing.
        sig[3] ^= 1;
        Assert.False(DeviceKey.VerifySignature(key.PublicKeyHex, data, sig));
        Assert.False(DeviceKey.VerifySignature("zz", data, sig));
        // Text that is not valid hex does not load a key, so a different, new one is made.
        Assert.NotEqual(key.PublicKeyHex, DeviceKey.LoadOrCreate(new string('g', 128)).PublicKeyHex);
    }

    [Fact]
    public void The_device_header_signs_method_path_time_and_body()
    {
        var uri = new Uri("https://h:8445/access/invites?x=1");
        var body = Encoding.UTF8.GetBytes("{}");
        // The header has three dot-separated parts: public key hex, a time value, and a base64
        // signature.
        var parts = DeviceSigning.HeaderFor("post", uri, body)!.Split('.');
        var key = DeviceSigning.IdentityKey();
        Assert.Equal(key.PublicKeyHex, parts[0]);
        Assert.Equal(LogState.DeviceAddressFromIdentityKey(key.ExportPrivateHex()), TunnelManagerAddress());
        var hash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // The signed text is the upper-cased method, the path with its query, the time, and the
        // lowercase hex SHA-256 of the body, joined by newlines. Dropping the query must break the
        // check.
        var signed = Encoding.UTF8.GetBytes($"POST\n/access/invites?x=1\n{parts[1]}\n{hash}");
        Assert.True(DeviceKey.VerifySignature(parts[0], signed, Convert.FromBase64String(parts[2])));
        Assert.False(DeviceKey.VerifySignature(parts[0], Encoding.UTF8.GetBytes($"POST\n/access/invites\n{parts[1]}\n{hash}"),
            Convert.FromBase64String(parts[2])));
        var proof = DeviceSigning.SelfRevokeProof()!;
        // The proof signs a fixed prefix line followed by the public key itself.
        Assert.True(DeviceKey.VerifySignature(proof.pubKey, Encoding.UTF8.GetBytes("phantom-self-revoke\n" + proof.pubKey),
            Convert.FromBase64String(proof.sig)));
    }

    // What TunnelManager.LocalDeviceAddress reads: the identity key file.
    static string? TunnelManagerAddress() =>
        LogState.DeviceAddressFromIdentityKey(File.ReadAllText(Path.Combine(ConfigStore.DataDir, "identity.key")));
}

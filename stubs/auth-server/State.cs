// Stand-in for the server's auth proxy (see Program.cs): its in-memory state and the checks
// it makes. Nothing here is kept across a restart.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace AuthServer;

sealed class User
{
    public long Id;
    public string Email = "";
    public string Password = "";
    public string Totp = "";
    public bool Pending;
    public bool CanEditBase;
    public long WalletMinor;
    /// <summary>Paid time ends here; a new account has none.</summary>
    public DateTimeOffset ValidUntil = DateTimeOffset.UtcNow;
    /// <summary>The tunnel key this account connects with.</summary>
    public string Key = State.NewId(32);
}

sealed class Device
{
    public string Pub = "";
    public long UserId;
    public bool Revoked;
    public DateTimeOffset LastSeen = DateTimeOffset.UtcNow;
}

sealed class AuthorizedKey
{
    public string Pub = "";
    public string Name = "";
    public string ExpiresAt = "never";
    public long OwnerId;
}

sealed class Invite
{
    public string Token = State.NewId(16);
    public string Name = "";
    public double GrantHours;
    public string Sku = "";
    public string ExpiresAt = DateTimeOffset.UtcNow.AddDays(7).ToString("o");
    public string NetworkId = "";
    public long OwnerId;
    public string PayFrom = "";
    public long HeldMinor;

    public JsonObject Json() => new()
    {
        ["token"] = Token, ["name"] = Name, ["grantHours"] = GrantHours, ["sku"] = Sku,
        ["expiresAt"] = ExpiresAt, ["networkId"] = NetworkId,
    };
}

sealed class Checkout
{
    public string Ref = State.NewId(12);
    public long UserId;
    public string Intent = "";
    public string Sku = "";
    public long AmountMinor;
    public bool Paid;
    public bool Settled;
}

sealed class Network
{
    public string Id = State.NewId(6);
    public string Name = "";
    public string Kind = "devices";
    public string Subnet = "";
    public long OwnerId;
}

sealed class State
{
    public readonly object Gate = new();
    public bool RequireApproval;
    /// <summary>The tunnel key for devices invited by the admin.</summary>
    public readonly string ServerKey = NewId(32);
    public readonly List<User> Users = new();
    public readonly Dictionary<string, long> Tokens = new();
    public readonly Dictionary<string, long> TwoFactorSessions = new();
    public readonly Dictionary<string, Device> Devices = new();
    public readonly Dictionary<string, AuthorizedKey> AuthorizedKeys = new();
    public readonly Dictionary<string, Invite> Invites = new();
    public readonly Dictionary<string, Checkout> Checkouts = new();
    public readonly List<Network> Networks = new();
    public readonly Dictionary<string, (string Challenge, string RedirectUri, string ClientId)> GoogleCodes = new();
    public readonly Dictionary<string, string> IdTokens = new();
    /// <summary>Each account's bypass profiles, name → {domains, apps, deleted_at}.</summary>
    public readonly Dictionary<long, JsonObject> Profiles = new();
    /// <summary>The ready-made lists, country → (name, domains).</summary>
    public readonly Dictionary<string, (string Name, List<string> Domains)> BaseLists = new();
    /// <summary>Each account's suggestions, country → kind → items.</summary>
    public readonly Dictionary<long, JsonObject> Suggested = new();

    public static readonly (string Id, int Days, long PriceMinor)[] Skus = { ("day", 1, 100), ("week", 7, 500), ("month", 30, 1500) };

    /// <summary>The country the bypass answers place every account in.</summary>
    public readonly string Country;

    public State(bool requireApproval, string country)
    {
        RequireApproval = requireApproval;
        Country = country;
    }

    public static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public User? FindUser(string email) =>
        Users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));

    public User AddUser(string email, string password)
    {
        var user = new User { Id = Users.Count + 1, Email = email.Trim(), Password = password };
        Users.Add(user);
        return user;
    }

    public string IssueToken(User user)
    {
        var token = NewId(24);
        Tokens[token] = user.Id;
        return token;
    }

    public User? UserById(long id) => Users.FirstOrDefault(u => u.Id == id);

    public void Bind(string pub, User user)
    {
        Devices[pub] = new Device { Pub = pub, UserId = user.Id };
    }

    public static bool Verify(string pubHex, byte[] data, byte[] sig)
    {
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(Convert.FromHexString(pubHex), 0));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(sig);
        }
        catch (Exception) { return false; }
    }

    /// <summary>The public key of a 128-hex identity key (seed first), or null.</summary>
    public static string? PublicOf(string privateHex)
    {
        try
        {
            var seed = Convert.FromHexString(privateHex.Trim()[..64]);
            return Convert.ToHexString(new Ed25519PrivateKeyParameters(seed, 0).GeneratePublicKey().GetEncoded()).ToLowerInvariant();
        }
        catch (Exception) { return null; }
    }

    /// <summary>The device's enrolment: a signature over "phantom-enroll\n{pub}\n{ts}", at most five minutes old.</summary>
    public static bool EnrolmentValid(string pub, long ts, string sigBase64)
    {
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300) return false;
        try { return Verify(pub, Encoding.UTF8.GetBytes($"phantom-enroll\n{pub}\n{ts}"), Convert.FromBase64String(sigBase64)); }
        catch (FormatException) { return false; }
    }

    /// <summary>The public key of a valid Phantom-Device header ("pub.ts.sig" over method, raw
    /// target, ts and the body's SHA-256 hex), or null.</summary>
    public static string? VerifyDeviceHeader(string? header, string method, string rawTarget, byte[] body)
    {
        var parts = (header ?? "").Split('.');
        if (parts.Length != 3 || !long.TryParse(parts[1], out var ts)) return null;
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300) return null;
        var text = $"{method}\n{rawTarget}\n{ts}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}";
        try { return Verify(parts[0], Encoding.UTF8.GetBytes(text), Convert.FromBase64String(parts[2])) ? parts[0] : null; }
        catch (FormatException) { return null; }
    }

    public static string DeviceAddress(string pub) =>
        Convert.ToHexString(SHA256.HashData(Convert.FromHexString(pub)))[..10].ToLowerInvariant();
}

/*
 * Signs short-lived peer transfer tickets with a P-256 ECDSA key that is created once and then
 * reloaded from the data directory. Each grant is the base64 JSON ticket and its base64 signature,
 * joined by a dot.
 */
using System.Security.Cryptography;
using Ixneria.Core;

namespace Ixneria.Server;

public sealed class PeerSigner : IDisposable
{
    readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string serverId;
    public string DiscoveryKey { get; }
    public string PublicKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    public PeerSigner(ServerConfig config)
    {
        serverId = config.ServerId;
        var path = Path.Combine(config.DataDirectory, "peer-signing.pem");
        if (File.Exists(path)) key.ImportFromPem(File.ReadAllText(path));
        else File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem());
        // Hex SHA-256 of the DER public key, so it stays stable for as long as the key file does.
        DiscoveryKey = Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(PublicKey)));
    }
    public PeerGrant Grant(string hash)
    {
        // The ticket expires two minutes after it is issued, stored as Unix seconds.
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new PeerTicket(serverId, hash, DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeSeconds()), Json.Options);
        // The lock serializes signing on the one shared key instance.
        lock (key) return new PeerGrant(Convert.ToBase64String(payload) + "." + Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)));
    }
    public void Dispose() => key.Dispose();
}

/*
 * Defines the request and result records for accounts, anonymous access, peer tickets and cache
 * checks, along with helpers for the official server and for tickets. IsOfficial decides whether a
 * URI names the official library. Transport uses that decision to return either a plain socket
 * handler or one wrapped in OfficialFallbackHandler. PeerTicketVerifier checks a signed token
 * offline, then checks its fields and expiry window.
 */
using System.Net;
using System.Security.Cryptography;

namespace Ixneria.Core;

// --- Auth. ---

public sealed record CreateUser(string UserName, string DisplayName,
    string Password, bool IsAdmin, bool Enabled = true);

public sealed record UpdateUser(string DisplayName, string Password,
    bool IsAdmin, bool Enabled);

// Server-level switch for unauthenticated access.
public sealed record AccessOptions(bool AllowAnonymousAccess);

/// <summary>
/// ExpiresAt is in Unix seconds; PeerTicketVerifier compares it against the current UTC time.
/// </summary>
public sealed record PeerTicket(string ServerId, string Hash, long ExpiresAt);

public sealed record PeerGrant(string Ticket);

public sealed record VerificationResult(List<string> InvalidFiles,
    long ValidBytes)
{
    /// <summary>
    /// The result counts as valid whenever no file failed, whatever ValidBytes holds.
    /// </summary>
    public bool IsValid => InvalidFiles.Count == 0;
}

// Official-server authority: a primary host and a backup host.
public static class OfficialLibrary
{
    public const string Primary = "primary.example";
    public const string Backup = "backup.example";
    /// <summary>
    /// This URL passes IsOfficial: https, Primary host, default port 443, path "/library".
    /// </summary>
    public const string DefaultUrl = $"https://{Primary}/library";

    // Three equivalent spellings exist (bare, trailing slash, /library);
    // any other Host or path is custom.
    public static bool IsOfficial(Uri uri)
    {
        // Plain http and any user-info part, such as "user@", make the URI custom.
        bool ok = uri.Scheme is "https" && uri.UserInfo.Length == 0;
        if (ok)
            ok = uri.Host is Primary or Backup;

        ok = ok && uri.Query.Length == 0 && uri.Fragment.Length == 0;
        if (ok)
        {
            if (uri.Port == 443)
            {
                string path = uri.AbsolutePath.TrimEnd('/');
                ok = path is "" or "/library";
            }
            else
            {
                // A non-443 port passes only on Primary with port 24816 and the root path, so
                // Backup on any other port is custom.
                ok = uri.Host == Primary && uri.Port == 24816
                    && uri.AbsolutePath == "/";
            }
        }
        return ok;
    }

    // Only an official URL on Primary+443 gets the fallback handler.
    public static HttpMessageHandler Transport(Uri uri)
    {
        var inner = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = false,
            UseCookies        = false,
        };

        // An official Backup URL, or Primary on 24816, still gets the bare handler.
        if (!IsOfficial(uri) || uri.Host != Primary || uri.Port != 443)
            return inner;

        inner.ConnectTimeout = TimeSpan.FromSeconds(4);
        return new OfficialFallbackHandler(inner);
    }
}

/// <summary>
/// A request to Primary that cannot connect is sent again to Backup with the same path and
/// query, and for the next minute Primary requests go straight to Backup.
/// </summary>
public sealed class OfficialFallbackHandler : DelegatingHandler
{
    // Environment.TickCount64 value before which Primary is skipped.
    private long retryPrimaryAfter;

    public OfficialFallbackHandler(HttpMessageHandler inner) : base(inner) {}

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (request.RequestUri is not { Host: OfficialLibrary.Primary } uri)
            return await base.SendAsync(request, ct);
        if (Environment.TickCount64 >= Interlocked.Read(ref retryPrimaryAfter))
        {
            try { return await base.SendAsync(request, ct); }
            // Only a failed connect falls back; a caller's cancellation or an answer from Primary,
            // whatever its status, is returned as is.
            // The 4-second connect timeout surfaces as TaskCanceledException with a TimeoutException.
            catch (Exception error) when (!ct.IsCancellationRequested && error is HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError } or TaskCanceledException { InnerException: TimeoutException })
            {
                Interlocked.Exchange(ref retryPrimaryAfter, Environment.TickCount64 + 60_000);
            }
        }
        request.RequestUri = new UriBuilder(uri) { Host = OfficialLibrary.Backup }.Uri;
        return await base.SendAsync(request, ct);
    }
}

// Verification uses the public key only.
public static class PeerTicketVerifier
{
    public static bool Verify(string token, string publicKey,
        string serverId, string hash)
    {
        // Overlong tokens are rejected before any decoding work.
        if (token.Length > 2048)
            return false;

        // The token has the form "payload.signature", with each part in base64.
        string[] parts = token.Split('.');

        if (parts.Length != 2)
            return false;

        try
        {
            byte[]  payload   = Convert.FromBase64String(parts[0]);
            byte[]  signature = Convert.FromBase64String(parts[1]);
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(publicKey), out _);

            // The signature covers the raw payload bytes, so the JSON is parsed only after it
            // verifies.
            if (!ecdsa.VerifyData(payload, signature,
                    HashAlgorithmName.SHA256))
                return false;

            var ticket = System.Text.Json.JsonSerializer
                .Deserialize<PeerTicket>(payload, Json.Options);

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The expiry must fall within the next 600 seconds, inclusive. For example, with
            // now=1000, ExpiresAt 1600 passes and 1601 fails.
            return ticket is not null
                && ticket.ServerId == serverId
                && ticket.Hash == hash
                && ticket.ExpiresAt >= now
                && ticket.ExpiresAt <= now + 600;
        }
        catch (Exception ex) when (ex is FormatException
            or CryptographicException
            or System.Text.Json.JsonException)
        {
            return false;
        }
    }
}

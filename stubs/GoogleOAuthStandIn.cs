/*
 * Stand-in for Google's OAuth sign-in, used by the tests only, because Google cannot be reached
 * on these machines. It is an HttpMessageHandler serving the three endpoints that the portal's
 * "Google" OAuth options name; a test points those options at it.
 *   GET  /authorize  The browser step. Instead of a login page, the caller passes the user who
 *                    signs in as sub, email and email_verified; the answer redirects to
 *                    redirect_uri with a one-time code and the state.
 *   POST /token      Redeems a code once for the client it was issued to, checking the client
 *                    secret, redirect_uri and the PKCE (S256) verifier, and returns an access token.
 *   GET  /userinfo   Returns the user of a bearer access token.
 * No user is built in: every identity comes from the /authorize request.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace Ixneria.Stubs;

public sealed class GoogleOAuthStandIn(string clientId, string clientSecret) : HttpMessageHandler
{
    public const string Origin = "https://oauth.standin.test";
    public const string AuthorizationEndpoint = Origin + "/authorize";
    public const string TokenEndpoint = Origin + "/token";
    public const string UserInformationEndpoint = Origin + "/userinfo";

    private sealed record User(string Sub, string Email, bool EmailVerified);
    private sealed record Grant(User User, string RedirectUri, string Challenge);
    private readonly ConcurrentDictionary<string, Grant> codes = new();
    private readonly ConcurrentDictionary<string, User> tokens = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        if (uri.GetLeftPart(UriPartial.Authority) != Origin) return new HttpResponseMessage(HttpStatusCode.NotFound);
        if (request.Method == HttpMethod.Get && uri.AbsolutePath == "/authorize") return Authorize(QueryHelpers.ParseQuery(uri.Query));
        if (request.Method == HttpMethod.Post && uri.AbsolutePath == "/token") return Token(QueryHelpers.ParseQuery("?" + await request.Content!.ReadAsStringAsync(ct)));
        if (request.Method == HttpMethod.Get && uri.AbsolutePath == "/userinfo") return UserInfo(request.Headers.Authorization);
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private HttpResponseMessage Authorize(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> query)
    {
        string redirect = query.GetValueOrDefault("redirect_uri").ToString(), sub = query.GetValueOrDefault("sub").ToString(), email = query.GetValueOrDefault("email").ToString();
        if (query.GetValueOrDefault("response_type") != "code" || query.GetValueOrDefault("client_id") != clientId || query.GetValueOrDefault("code_challenge_method") != "S256" ||
            !Uri.IsWellFormedUriString(redirect, UriKind.Absolute) || sub.Length == 0 || email.Length == 0)
            return Error("invalid_request");
        var code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        codes[code] = new Grant(new User(sub, email, query.GetValueOrDefault("email_verified") != "false"), redirect, query.GetValueOrDefault("code_challenge").ToString());
        var response = new HttpResponseMessage(HttpStatusCode.Redirect);
        response.Headers.Location = new Uri(QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["code"] = code, ["state"] = query.GetValueOrDefault("state").ToString() }));
        return response;
    }

    private HttpResponseMessage Token(Dictionary<string, Microsoft.Extensions.Primitives.StringValues> form)
    {
        if (form.GetValueOrDefault("grant_type") != "authorization_code" || form.GetValueOrDefault("client_id") != clientId || form.GetValueOrDefault("client_secret") != clientSecret) return Error("invalid_client");
        // TryRemove makes every code single-use, whether or not the rest of the request is right.
        if (!codes.TryRemove(form.GetValueOrDefault("code").ToString(), out var grant) || grant.RedirectUri != form.GetValueOrDefault("redirect_uri") ||
            WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(form.GetValueOrDefault("code_verifier").ToString()))) != grant.Challenge)
            return Error("invalid_grant");
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        tokens[token] = grant.User;
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600 }) };
    }

    private HttpResponseMessage UserInfo(AuthenticationHeaderValue? authorization)
    {
        if (authorization is not { Scheme: "Bearer", Parameter: { } token } || !tokens.TryGetValue(token, out var user)) return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new Dictionary<string, object> { ["sub"] = user.Sub, ["email"] = user.Email, ["email_verified"] = user.EmailVerified }) };
    }

    private static HttpResponseMessage Error(string error) => new(HttpStatusCode.BadRequest) { Content = JsonContent.Create(new Dictionary<string, string> { ["error"] = error }) };
}

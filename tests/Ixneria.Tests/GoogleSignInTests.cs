/*
 * Drives a desktop sign-in through the portal from start to finish. A ServerHost started with the
 * IxneriaPortal setting has its Google OAuth endpoints and backchannel pointed at
 * GoogleOAuthStandIn, and a startup filter lets the test choose the caller address that each
 * request reports. The local SignInAsync follows the challenge, authorization and callback
 * redirects by hand. It runs twice: first from a public address, then from loopback, so the
 * captured caller variable is state read on every request. The code sent to the loopback callback
 * is then exchanged with the verifier whose SHA-256 went out as the challenge, and a second
 * exchange of that code must fail.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Ixneria.Core;
using Ixneria.Server;
using Ixneria.Stubs;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Ixneria.Tests;

public class GoogleSignInTests
{
    // Sets the caller's address, which the test server leaves empty.
    private sealed class RemoteAddress(Func<IPAddress?> address) : IStartupFilter
    {
        /// <summary>
        /// Wraps the pipeline so this middleware runs ahead of everything next adds. The address is
        /// read through the delegate on each request, so changing the captured value between
        /// requests changes what the server sees.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, nextMiddleware) => { ctx.Connection.RemoteIpAddress = address(); return nextMiddleware(ctx); });
            next(app);
        };
    }

    [Fact]
    public async Task DesktopSignInMakesTheFirstUserAdminOnlyFromLoopbackAndItsCodeRedeemsOnce()
    {
        var google = new GoogleOAuthStandIn("client-1", "secret-1");
        // A non-loopback address, used for the first pass, which is expected to be denied.
        IPAddress? caller = IPAddress.Parse("203.0.113.7");
        using var host = new ServerHost(builder => builder.UseSetting("IxneriaPortal", "true").ConfigureTestServices(services =>
        {
            // The lambda closes over the local, so reassigning caller later in the test affects
            // every request after that.
            services.AddSingleton<IStartupFilter>(new RemoteAddress(() => caller));
            services.PostConfigure<OAuthOptions>("Google", o =>
            {
                (o.AuthorizationEndpoint, o.TokenEndpoint, o.UserInformationEndpoint) = (GoogleOAuthStandIn.AuthorizationEndpoint, GoogleOAuthStandIn.TokenEndpoint, GoogleOAuthStandIn.UserInformationEndpoint);
                // Token and user-info calls made by the Google handler go through
                // GoogleOAuthStandIn as the HttpClient handler.
                o.Backchannel = new HttpClient(google);
            });
        }));
        // The client credentials file goes in the host folder, and the status check below expects
        // Google to be enabled once it exists. Its redirect URI names the primary official host.
        File.WriteAllText(Path.Combine(host.Folder, "google.json"), $$$"""{"web":{"client_id":"client-1","client_secret":"secret-1","redirect_uris":["https://{{{OfficialLibrary.Primary}}}/signin-google"]}}""");
        // As GoogleLogin: the browser opens the official host, and the exchange goes to the default library URL.
        var library = host.Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(OfficialLibrary.DefaultUrl + "/") });
        // Uses the same host as the library client but with redirects off, so each Location header
        // can be read and followed step by step.
        var browser = host.Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"https://{library.BaseAddress!.Host}/"), AllowAutoRedirect = false });
        Assert.True((await library.GetFromJsonAsync<System.Text.Json.JsonElement>("api/auth/status")).GetProperty("googleEnabled").GetBoolean());
        var backup = host.Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri($"https://{OfficialLibrary.Backup}/library/") });
        Assert.True((await backup.GetFromJsonAsync<ServerInfo>("api/info"))!.IsAnonymous);
        var verifier = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

        // Follows /auth/google through the stand-in back to the portal and returns where it sends the browser.
        async Task<Uri> SignInAsync()
        {
            // The challenge is the lowercase hex SHA-256 of the ASCII verifier. Port 50000 and the
            // state come back in the callback URL checked below.
            var challenge = await browser.GetAsync($"auth/google?port=50000&state={state}&challenge={Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))}");
            Assert.StartsWith(GoogleOAuthStandIn.AuthorizationEndpoint, challenge.Headers.Location!.ToString());
            using var standIn = new HttpClient(google);
            // Adds sub and email query values to the authorization URL before requesting it, then
            // follows its redirect back to the portal.
            var authorized = await standIn.GetAsync(challenge.Headers.Location + "&sub=g-1&email=first%40example.com");
            var signedIn = await browser.GetAsync(authorized.Headers.Location);
            return new Uri(browser.BaseAddress!, signedIn.Headers.Location!);
        }

        // From the public address the flow ends at /?login=denied rather than at the desktop
        // callback.
        Assert.Equal("/?login=denied", (await SignInAsync()).PathAndQuery);
        caller = IPAddress.Loopback;
        var callback = await SignInAsync();
        Assert.Equal(("127.0.0.1", 50000, "/callback"), (callback.Host, callback.Port, callback.AbsolutePath));
        var reply = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(callback.Query);
        Assert.Equal(state, reply["state"]);

        var exchange = new PublicPortal.Exchange(reply["code"]!, verifier);
        var session = await (await library.PostAsJsonAsync("api/auth/google/exchange", exchange)).Content.ReadFromJsonAsync<LoginResult>();
        Assert.True(session!.IsAdmin);
        // Redeeming the same code again gives 401, so a code works once. The first redemption made
        // this first account admin.
        Assert.Equal(HttpStatusCode.Unauthorized, (await library.PostAsJsonAsync("api/auth/google/exchange", exchange)).StatusCode);
    }
}

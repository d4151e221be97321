/*
 * Serves the public portal only when the "IxneriaPortal" setting is on, and runs Google sign-in
 * when a google.json file sits beside the server config. Configure must run first, because it
 * alone sets GoogleEnabled, which Use and Map read. The middleware in Use checks the host,
 * upgrades to HTTPS, sets headers, serves the homepage and passes other requests on under the
 * /library path base. Browsers finish sign-in with a session cookie. Desktop clients get a
 * one-minute, one-time code on a loopback redirect and post it with their verifier to the exchange
 * endpoint to receive the session.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Ixneria.Core;
namespace Ixneria.Server;
public sealed class PublicPortal(IConfiguration settings, ServerConfig config)
{
	public const string Domain = OfficialLibrary.Primary;
	private const string Origin = $"https://{Domain}";
	/// <summary>
	/// Read from the "setupAddress" setting and compared as text with the caller's address string.
	/// </summary>
	private readonly string? setupAddress = settings[nameof(setupAddress)];
	/// <summary>
	/// Each entry is stored with size 1, so at most 1024 desktop codes can be held at once.
	/// </summary>
	private readonly MemoryCache codes = new(new MemoryCacheOptions
	{
		SizeLimit = 1024,
	});
	/// <summary>
	/// Guards the cache look-up and removal as one step, so concurrent posts of the same code can
	/// redeem it only once.
	/// </summary>
	private readonly object exchange = new();
	public bool Enabled { get; } = settings.GetValue<bool>("IxneriaPortal");
	public bool GoogleEnabled { get; private set; }
	/// <summary>
	/// With the portal disabled every caller passes; otherwise only loopback or the configured
	/// setup address passes. The result goes to GoogleAsync as a flag.
	/// </summary>
	public bool CanInitialize(HttpContext ctx)
	{
		if (!Enabled)
			return true;
		var address = ctx.Connection.RemoteIpAddress;
		if (address?.IsIPv4MappedToIPv6 is true)
			address = address.MapToIPv4();
		return address is not null && (IPAddress.IsLoopback(address) ||
			address.ToString() == setupAddress);
	}
	public void Configure(IServiceCollection services)
	{
		if (!Enabled)
			return;
		// A missing file leaves Google sign-in off without error, but a file that is present and
		// malformed throws here at startup.
		var file = Path.Combine(Path.GetDirectoryName(config.ConfigPath)!,
			"google.json");
		if (!File.Exists(file))
			return;
		using var json = JsonDocument.Parse(File.ReadAllText(file));
		var web = json.RootElement.GetProperty("web");
		var id = web.GetProperty("client_id").GetString();
		var secret = web.GetProperty("client_secret").GetString();
		// The registered redirect must equal the callback path below on the canonical origin
		// exactly, or startup fails.
		if (string.IsNullOrWhiteSpace(id) ||
			string.IsNullOrWhiteSpace(secret) ||
			!web.GetProperty("redirect_uris").EnumerateArray().Any(e =>
				e.GetString() == $"{Origin}/signin-google"))
			throw new InvalidDataException(
				"Invalid Google OAuth client for Ixneria.");
		GoogleEnabled = true;
		services.AddDataProtection().SetApplicationName("Ixneria.Web");
		services.AddAuthentication()
			.AddCookie("Transient")
			.AddOAuth("Google", o =>
		{
			// OnTicketReceived calls HandleResponse, which skips the sign-in to this scheme, so
			// the session comes from the code there instead.
			o.SignInScheme = "Transient";
			o.ClientId = id;
			o.ClientSecret = secret;
			o.CallbackPath = "/signin-google";
			o.AuthorizationEndpoint =
				"https://accounts.google.com/o/oauth2/v2/auth";
			o.TokenEndpoint = "https://oauth2.googleapis.com/token";
			o.UserInformationEndpoint =
				"https://openidconnect.googleapis.com/v1/userinfo";
			o.UsePkce = true;
			o.Scope.Add("openid");
			o.Scope.Add("email");
			o.CorrelationCookie.SecurePolicy = CookieSecurePolicy.Always;
			// Loads the user-info document with the access token, rejects unverified emails and
			// carries sub and email to OnTicketReceived through the properties.
			o.Events.OnCreatingTicket = async c =>
			{
				using var request = new HttpRequestMessage(
					HttpMethod.Get, c.Options.UserInformationEndpoint);
				request.Headers.Authorization =
					new AuthenticationHeaderValue("Bearer", c.AccessToken);
				using var response = await c.Backchannel.SendAsync(
					request, c.HttpContext.RequestAborted);
				response.EnsureSuccessStatusCode();
				using var user = JsonDocument.Parse(await response.Content
					.ReadAsStringAsync(c.HttpContext.RequestAborted));
				var data = user.RootElement;
				if (!data.GetProperty("email_verified").GetBoolean())
					throw new InvalidDataException("Unverified email.");
				c.Properties.Items["sub"] =
					data.GetProperty("sub").GetString();
				c.Properties.Items["email"] =
					data.GetProperty("email").GetString();
			};
			o.Events.OnTicketReceived = async c =>
			{
				c.HandleResponse();
				var ctx = c.HttpContext;
				var data = c.Properties.Items;
				var session = await ctx.RequestServices.GetRequiredService<AccessStore>()
					.GoogleAsync(data["sub"]!, data["email"]!,
						CanInitialize(ctx), ctx.RequestAborted);
				if (session is null)
				{
					c.Response.Redirect("/?login=denied");
					return;
				}
				// A challenge is present only when /auth/google received the desktop query
				// parameters.
				if (data.TryGetValue("challenge", out var challenge))
				{
					// 32 random bytes give 64 lowercase hex characters, the same form the exchange
					// endpoint accepts.
					var code = Convert.ToHexStringLower(
						RandomNumberGenerator.GetBytes(32));
					codes.Set(code, new Grant(challenge!, session),
						new MemoryCacheEntryOptions()
							.SetSize(1)
							.SetAbsoluteExpiration(TimeSpan.FromMinutes(1)));
					// Port and state were checked at /auth/google. State is echoed back so the
					// client can match the reply to its request.
					c.Response.Redirect(
						$"http://127.0.0.1:{data["port"]}/callback?code={code}&state={data["state"]}");
					return;
				}
				c.Response.Cookies.Append("spara-session", session.Token, new CookieOptions
				{
					HttpOnly = true,
					Secure = true,
					SameSite = SameSiteMode.Strict,
					Path = "/",
					MaxAge = TimeSpan.FromDays(14),
				});
				c.Response.Redirect("/library/");
			};
			o.Events.OnRemoteFailure = c =>
			{
				c.HandleResponse();
				c.Response.Redirect("/?login=failed");
				return Task.CompletedTask;
			};
		});
	}
	public void Use(WebApplication app)
	{
		if (!Enabled)
			return;
		app.Use(async (ctx, next) =>
		{
			var request = ctx.Request;
			var host = request.Host.Host;
			var backup = host.Equals(OfficialLibrary.Backup,
				StringComparison.OrdinalIgnoreCase);
			if (!backup && !host.Equals(Domain,
					StringComparison.OrdinalIgnoreCase))
			{
				ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
				return;
			}
			if (!request.IsHttps)
			{
				ctx.Response.Redirect(
					(backup ? $"https://{OfficialLibrary.Backup}" : Origin) +
					request.Path + request.QueryString);
				return;
			}
			ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
			ctx.Response.Headers.CacheControl = "no-store";
			if ((backup || request.Host.Port is not (null or 443)) &&
				(request.Path == "/auth/google" ||
				request.Path == "/signin-google"))
			{
				ctx.Response.Redirect(
					$"{Origin}/auth/google{request.QueryString}");
				return;
			}
			if (request.Path == "/library")
			{
				ctx.Response.Redirect("/library/");
				return;
			}
			// Only the root on the default port gets the homepage. Other requests fall through to
			// the later middleware and endpoints.
			if (request.Path == "/" && request.Host.Port is null or 443)
			{
				ctx.Response.Headers["Content-Security-Policy"] =
					"default-src 'self'; frame-ancestors 'none'; base-uri 'none'";
				ctx.Response.ContentType = "text/html; charset=utf-8";
				await ctx.Response.SendFileAsync(Path.Combine(
					AppContext.BaseDirectory, "Portal", "home.html"));
				return;
			}
			await next();
		});
		// Strips a leading /library from the path for the later middleware and records it as the
		// path base.
		app.UsePathBase("/library");
		app.UseRouting();
		if (GoogleEnabled)
			app.UseAuthentication();
	}
	public void Map(WebApplication app)
	{
		if (!Enabled)
			return;
		(string Asset, string Type)[] assets =
		[
			("home.css", "text/css"),
			("home.js", "text/javascript"),
			("dunes.jpg", "image/jpeg"),
		];
		foreach (var (asset, type) in assets)
			app.MapGet($"/{asset}", () => Results.File(Path.Combine(
				AppContext.BaseDirectory, "Portal",
				asset), type));
		string[] files =
		[
			"Ixneria-client-win-x64-Setup.exe",
			"Ixneria-client-win-x64.zip",
			"Ixneria-server-win-x64.zip",
		];
		foreach (var file in files)
			app.MapGet($"/downloads/{file}", () => Results.File(Path.Combine(
				AppContext.BaseDirectory, "Downloads", file),
				"application/octet-stream", file, enableRangeProcessing: true));
		if (!GoogleEnabled)
			return;
		app.MapGet("/auth/google", (HttpContext ctx) =>
		{
			// A request reached through /library would carry a path base, so it is refused. The
			// challenge only starts from the canonical path.
			if (ctx.Request.PathBase.HasValue)
				return Results.BadRequest();
			var properties = new AuthenticationProperties
			{
				RedirectUri = "/library/",
			};
			var query = ctx.Request.Query;
			// Any query string selects the desktop flow, and then all three values must be valid.
			// For example, port=80 or a 63-character state gives 400.
			if (query.Count > 0)
			{
				if (!int.TryParse(query["port"], out var port) ||
					port is < 1024 or > 65535 ||
					!IsHex(query["state"]!) ||
					!IsHex(query["challenge"]!))
					return Results.BadRequest();
				properties.Items["port"] = port.ToString();
				properties.Items["challenge"] = query["challenge"]!;
				properties.Items["state"] = query["state"]!;
			}
			return Results.Challenge(properties, ["Google"]);
		}).RequireRateLimiting("login");
		app.MapPost("/api/auth/google/exchange", (Exchange input) =>
		{
			if (!IsHex(input.Code) || !IsHex(input.Verifier))
				return Results.BadRequest();
			lock (exchange)
			{
				// The ASCII bytes of the verifier are hashed and compared with the stored
				// challenge as lowercase hex. A challenge sent in uppercase therefore never
				// matches.
				var verifier = Convert.ToHexStringLower(
					SHA256.HashData(Encoding.ASCII.GetBytes(input.Verifier)));
				if (!codes.TryGetValue(input.Code.AsSpan(), out Grant? grant) ||
					grant?.Challenge != verifier)
					return Results.Unauthorized();
				// Removing the entry makes the code single-use. Unused codes disappear after one
				// minute.
				codes.Remove(input.Code);
				return Results.Ok(grant.Session);
			}
		}).RequireRateLimiting("login");
	}
	/// <summary>
	/// Accepts exactly 64 ASCII hex digits in either case. Null fails the length pattern.
	/// </summary>
	private static bool IsHex(string value) => value is { Length: 64 } &&
		value.All(char.IsAsciiHexDigit);
	private sealed record Grant(string Challenge, LoginResult Session);
	public sealed record Exchange(string Code, string Verifier);
}

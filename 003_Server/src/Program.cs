/*
 * Starts the server: loads the config named by the "config" setting (config.json by default),
 * creates the stores, signer and portal, scans the libraries once, and maps the HTTP API. Each
 * request's Viewer comes from its bearer token or the portal's spara-session cookie. Admin calls
 * sit under api/admin; a missing sign-in gives 401, a non-admin 403 and InvalidDataException 400.
 */
using System.Net;
using System.Threading.RateLimiting;
using Ixneria.Core;
using Ixneria.Server;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
// The path comes from host configuration, which CreateBuilder(args) fills from the command line
// among other sources, so config=other.json replaces the default before the listen URL and the
// stores are set up.
var config = await ServerConfig.LoadAsync(builder.Configuration["config"] ?? "config.json");
builder.WebHost.UseUrls(config.ListenUrl);
builder.Services.Configure<ForwardedHeadersOptions>(o =>
{
    // Only the client address and scheme headers are applied. The default KnownProxies entries are
    // cleared before the configured ones are added, and a malformed address makes IPAddress.Parse
    // throw, which stops startup.
    o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    o.KnownProxies.Clear();
    foreach (var proxy in config.TrustedProxies) o.KnownProxies.Add(IPAddress.Parse(proxy));
});
// Each store is created once and also registered as a singleton, so the lambdas' captured
// variables and service lookups such as Denied's AccessStore reach the same instance.
var access = new AccessStore(config);
var games = new GameStore(config);
var management = new ManagementStore(config);
var signer = new PeerSigner(config);
var portal = new PublicPortal(builder.Configuration, config);
builder.Services.AddSingleton(config).AddSingleton(access).AddSingleton(games).AddSingleton(management).AddSingleton(signer).AddSingleton(portal);
builder.Services.AddRateLimiter(o =>
{
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // Each remote IP gets 20 requests per one-minute fixed window, and the 21st gets 429.
    // Connections with no remote address share one partition keyed by the empty string. Only
    // endpoints marked RequireRateLimiting("login") are limited.
    o.AddPolicy("login", ctx => RateLimitPartition.GetFixedWindowLimiter(ctx.Connection.RemoteIpAddress?.ToString() ?? "", _ => new FixedWindowRateLimiterOptions { PermitLimit = 20, Window = TimeSpan.FromMinutes(1) }));
});
portal.Configure(builder.Services);

var app = builder.Build();
// This runs first so the forwarded client address replaces RemoteIpAddress before the rate limiter
// partitions by it.
app.UseForwardedHeaders();
portal.Use(app);
app.UseRateLimiter();
// Every request gets a Viewer in ctx.Items before any endpoint runs, and a null result from
// AuthenticateAsync becomes Viewer.Anonymous.
app.Use(async (ctx, next) =>
{
    try
    {
        ctx.Items[nameof(Viewer)] = await access.AuthenticateAsync(Token(ctx), ctx.RequestAborted) ?? Viewer.Anonymous;
        await next();
    }
    catch (InvalidDataException error) when (!ctx.Response.HasStarted)
    {
        // This catch also covers endpoints, so SafePath failures in covers become 400 with the
        // message as JSON. Once the response has started, its status can no longer change, so the
        // exception propagates instead.
        ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
        await ctx.Response.WriteAsJsonAsync(new { error = error.Message });
    }
});
// The scan completes before app.Run, so no request is served until it ends.
await games.ScanLibrariesAsync(default);

app.MapGet("api/info", (HttpContext ctx) =>
{
    var viewer = ViewerOf(ctx);
    return new ServerInfo(config.ServerId, config.Name, signer.DiscoveryKey, signer.PublicKey, viewer.Id, viewer.IsAdmin, viewer.IsAnonymous);
});
app.MapGet("api/auth/status", async (CancellationToken ct) => new { googleEnabled = portal.GoogleEnabled, setupRequired = await access.SetupRequiredAsync(ct) });
// The && short-circuits, so registration is tried only when the portal allows initialization.
// Either refusal gives 403.
app.MapPost("api/auth/setup", async (RegisterRequest request, HttpContext ctx) =>
    portal.CanInitialize(ctx) && await access.RegisterFirstAdminAsync(request, ctx.RequestAborted) is { } result ? Results.Ok(result) : Results.StatusCode(StatusCodes.Status403Forbidden)).RequireRateLimiting("login");
app.MapPost("api/auth/login", async (LoginRequest request, CancellationToken ct) =>
    await access.LoginAsync(request, ct) is { } result ? Results.Ok(result) : Results.Unauthorized()).RequireRateLimiting("login");
app.MapPost("api/auth/logout", async (HttpContext ctx) =>
{
    // The token is read the same way as for authentication, and the cookie is deleted even when
    // the token came from the header.
    await access.LogoutAsync(Token(ctx), ctx.RequestAborted);
    ctx.Response.Cookies.Delete("spara-session");
    return Results.Ok();
});
app.MapGet("api/games", async (HttpContext ctx) =>
{
    if (await Denied(ctx) is { } denied) return denied;
    var catalog = await games.ListAsync(ctx.RequestAborted);
    // CanRead gets the whole catalog along with each game, so a decision can depend on other
    // entries. Unreadable games are left out of the list rather than refused.
    return Results.Ok(catalog.Where(game => AccessStore.CanRead(game, ViewerOf(ctx), catalog)).ToList());
});
app.MapGet("api/blobs/{hash}", async (string hash, HttpContext ctx) =>
{
    if (await Denied(ctx) is { } denied) return denied;
    var compressed = games.BlobPath(hash, true);
    // The compressed copy is sent only if it exists and Accept-Encoding contains "br" as a
    // substring. For example, "gzip, br" gets it, while "gzip" alone falls through to the plain
    // file. Only the plain file supports range requests.
    if (File.Exists(compressed) && ctx.Request.Headers.AcceptEncoding.ToString().Contains("br", StringComparison.OrdinalIgnoreCase))
    {
        ctx.Response.Headers.ContentEncoding = "br";
        return Results.File(compressed, "application/octet-stream");
    }
    var path = games.BlobPath(hash);
    return File.Exists(path) ? Results.File(path, "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
});
app.MapGet("api/peer/{hash}", async (string hash, HttpContext ctx) =>
{
    if (await Denied(ctx) is { } denied) return denied;
    games.BlobPath(hash);
    return Results.Ok(signer.Grant(hash));
});
app.MapGet("covers/{**file}", async (string file, HttpContext ctx) =>
{
    if (await Denied(ctx) is { } denied) return denied;
    // ValidateRelative rejects rooted paths and empty or ".." segments, so "a/../b.png" fails
    // here. Inside then refuses anything resolving outside DataDirectory. Both throw
    // InvalidDataException, which becomes 400.
    SafePath.ValidateRelative(file);
    var path = SafePath.Inside(config.DataDirectory, "covers/" + file);
    return File.Exists(path) ? Results.File(path, new FileExtensionContentTypeProvider().TryGetContentType(path, out var type) ? type : "application/octet-stream") : Results.NotFound();
});
// Polling requires a signed-in viewer even when anonymous reading is allowed.
app.MapPost("api/devices/poll", async (DeviceHeartbeat heartbeat, HttpContext ctx) =>
    ViewerOf(ctx).IsAnonymous ? Results.Unauthorized() : Results.Ok(await management.PollAsync(heartbeat, ViewerOf(ctx), ctx.RequestAborted)));
app.MapPost("api/devices/{deviceId}/jobs/{jobId}", async (string deviceId, string jobId, JobUpdate update, HttpContext ctx) =>
    Results.Ok(await management.ReportAsync(deviceId, jobId, ctx.Request.Headers["X-Spara-Device"].ToString(), update, ctx.RequestAborted)));

// The filter runs for every route in the group: anonymous gets 401, a signed-in non-admin gets
// 403, and only admins reach the handler.
var admin = app.MapGroup("api/admin").AddEndpointFilter(async (context, next) =>
    ViewerOf(context.HttpContext) is var viewer && viewer.IsAnonymous ? Results.Unauthorized() : !viewer.IsAdmin ? Results.StatusCode(StatusCodes.Status403Forbidden) : await next(context));
admin.MapGet("users", (CancellationToken ct) => access.UsersAsync(ct));
admin.MapPost("users", (CreateUser request, CancellationToken ct) => access.CreateAsync(request, ct));
admin.MapPut("users/{id}", (string id, UpdateUser request, CancellationToken ct) => access.UpdateAsync(id, request, ct));
admin.MapGet("access", (CancellationToken ct) => access.OptionsAsync(ct));
admin.MapPut("access", (AccessOptions options, CancellationToken ct) => access.SetOptionsAsync(options, ct));
admin.MapGet("devices", (CancellationToken ct) => management.DevicesAsync(ct));
admin.MapGet("policy", (CancellationToken ct) => management.PolicyAsync(ct));
admin.MapPut("policy", (ClientPolicy policy, CancellationToken ct) => management.SetPolicyAsync(null, policy, ct));
admin.MapPut("devices/{id}/policy", (string id, ClientPolicy policy, CancellationToken ct) => management.SetPolicyAsync(id, policy, ct));
admin.MapGet("jobs", (CancellationToken ct) => management.JobsAsync(ct));
admin.MapPost("jobs", (QueueInstall request, CancellationToken ct) => management.QueueAsync(request, ct));
admin.MapGet("libraries", () => games.LibraryStatus());
admin.MapPut("libraries", (ServerLibraries request, CancellationToken ct) => games.ConfigureLibrariesAsync(request, ct));
admin.MapGet("game-folders", (CancellationToken ct) => games.GameFolderStatusAsync(ct));
admin.MapPut("game-folders", (GameFolders request, CancellationToken ct) => games.ConfigureGameFoldersAsync(request, ct));
admin.MapPost("import", (ImportGame request, CancellationToken ct) => games.ImportGameAsync(request, ct));
admin.MapPost("publish", (PublishRequest request, CancellationToken ct) => games.PublishAsync(request, ct));
admin.MapPut("games/{id}/access", (string id, PackageAccess request, CancellationToken ct) => games.SetAccessAsync(id, request, ct));
admin.MapPost("games/{id}/portable", (string id, PortableExport request, CancellationToken ct) => games.MakePortableAsync(id, request.LibraryRoot, ct));
portal.Map(app);
app.Run();

static string Token(HttpContext ctx)
{
    var header = ctx.Request.Headers.Authorization.ToString();
    // A Bearer header wins over the spara-session cookie. The scheme match ignores case, and the
    // seven characters of "Bearer " are cut off before trimming, so "bearer  abc " gives "abc".
    // With neither header nor cookie, the token is the empty string.
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : ctx.Request.Cookies["spara-session"] ?? "";
}

// The cast and the ! hold because the middleware stores a Viewer before any endpoint runs.
static Viewer ViewerOf(HttpContext ctx) => (Viewer)ctx.Items[nameof(Viewer)]!;

/// <summary>
/// Readers must be signed in unless the server allows anonymous access.
/// </summary>
static async Task<IResult?> Denied(HttpContext ctx) =>
    ViewerOf(ctx).IsAnonymous && !(await ctx.RequestServices.GetRequiredService<AccessStore>().OptionsAsync(ctx.RequestAborted)).AllowAnonymousAccess ? Results.Unauthorized() : null;

public partial class Program;

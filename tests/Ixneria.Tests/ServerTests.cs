/*
 * Runs the server through ServerHost and checks its HTTP API from start to finish. The tests cover
 * first-admin setup, importing and listing games with per-user visibility, blob downloads with
 * Brotli, peer tickets, device job polling, making a legacy game portable, rescans that report
 * broken packages, and refusal of unsigned, non-admin and malformed requests. Each test starts its
 * own host on a fresh folder, sets up the admin first with AdminAsync, then acts through
 * bearer-token clients. Some checks write or damage files in the host folder directly to build
 * cases that the API itself does not produce.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Ixneria.Core;

namespace Ixneria.Tests;

public class ServerTests
{
    [Fact]
    public async Task FreshFolderStartsAndFirstAdminIsSetUpOnce()
    {
        using var host = new ServerHost();
        // Before any admin exists, the status reports setupRequired.
        var status = await host.Client().GetFromJsonAsync<JsonElement>("api/auth/status");
        Assert.True(status.GetProperty("setupRequired").GetBoolean());
        var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(host.Folder, "config.json"))).RootElement;
        // The generated server id is a GUID in N format (32 hex digits, no dashes), and api/info
        // must report the same value.
        Assert.True(Guid.TryParseExact(config.GetProperty("serverId").GetString(), "N", out _));
        Assert.True(Directory.Exists(Path.Combine(host.Folder, "data")));

        var admin = await host.AdminAsync();
        var info = await admin.GetFromJsonAsync<ServerInfo>("api/info");
        Assert.True(info!.IsAdmin);
        Assert.Equal(config.GetProperty("serverId").GetString(), info.ServerId);
        // A second setup after the first admin is refused with 403.
        var again = await host.Client().PostAsJsonAsync("api/auth/setup", new RegisterRequest("second", "second-password-1"));
        Assert.Equal(HttpStatusCode.Forbidden, again.StatusCode);
    }

    [Fact]
    public async Task ImportedGameIsListedToAUserAndItsBlobsAreServed()
    {
        using var host = new ServerHost();
        var admin = await host.AdminAsync();
        (await admin.PostAsJsonAsync("api/admin/users", new CreateUser("player", "", "player-password-1", false))).EnsureSuccessStatusCode();
        // Publishes with the default authenticated visibility, so any signed-in user sees the
        // game.
        await host.PublishAsync(admin);

        var login = await host.Client().PostAsJsonAsync("api/auth/login", new LoginRequest("player", "player-password-1"));
        var user = host.Client((await login.Content.ReadFromJsonAsync<LoginResult>())!.Token);
        var games = await user.GetFromJsonAsync<List<GameManifest>>("api/games");
        var game = Assert.Single(games!);
        // Files come back ordered by path.
        Assert.Equal(["data/level.txt", "game.exe"], game.Files.Select(f => f.Path));
        Assert.Equal(["game.exe"], game.Executables);

        var file = game.Files.Single(f => f.Path == "game.exe");
        // Blobs are addressed by the file's SHA-256. Without Accept-Encoding the raw text comes
        // back.
        Assert.Equal("launcher My Game", await user.GetStringAsync("api/blobs/" + file.Sha256));
        // The repeated text compresses, so a client accepting Brotli gets the compressed copy.
        var level = game.Files.Single(f => f.Path == "data/level.txt");
        Assert.True(level.Compressed);
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/blobs/" + level.Sha256) { Headers = { { "Accept-Encoding", "br" } } };
        var compressed = await user.SendAsync(request);
        Assert.Equal("br", Assert.Single(compressed.Content.Headers.ContentEncoding));
        // TransferSize is the compressed length, and the body is read as sent, so the two must
        // match exactly.
        Assert.Equal(level.TransferSize, (await compressed.Content.ReadAsByteArrayAsync()).Length);
        var grant = await user.GetFromJsonAsync<PeerGrant>("api/peer/" + file.Sha256);
        var info = (await user.GetFromJsonAsync<ServerInfo>("api/info"))!;
        // The ticket is checked against the server's public key and tied to both the server id and
        // this file's hash.
        Assert.True(PeerTicketVerifier.Verify(grant!.Ticket, info.PeerPublicKey, info.ServerId, file.Sha256));
    }

    [Fact]
    public async Task RestrictedGameIsHiddenFromUsersNotAllowed()
    {
        using var host = new ServerHost();
        var admin = await host.AdminAsync();
        (await admin.PostAsJsonAsync("api/admin/users", new CreateUser("player", "", "player-password-1", false))).EnsureSuccessStatusCode();
        // With restricted visibility the player's list is empty, while the admin still sees the
        // game.
        await host.PublishAsync(admin, visibility: "restricted");
        var login = await host.Client().PostAsJsonAsync("api/auth/login", new LoginRequest("player", "player-password-1"));
        var user = host.Client((await login.Content.ReadFromJsonAsync<LoginResult>())!.Token);
        Assert.Empty((await user.GetFromJsonAsync<List<GameManifest>>("api/games"))!);
        Assert.Single((await admin.GetFromJsonAsync<List<GameManifest>>("api/games"))!);
    }

    [Fact]
    public async Task DevicePollsAndReportsAQueuedJob()
    {
        using var host = new ServerHost();
        var admin = await host.AdminAsync();
        var deviceId = Guid.NewGuid().ToString("N");
        // A 64-character secret. The wrong header below has the same length, so its refusal comes
        // from the value and not the length.
        var secret = new string('s', 64);
        // The first argument is the device id later used in job URLs, and the same heartbeat is
        // sent on every poll.
        var heartbeat = new DeviceHeartbeat(deviceId, secret, "PC-1", [], "", "en", 0, false, true, true, false, "player");
        Assert.Empty((await (await admin.PostAsJsonAsync("api/devices/poll", heartbeat)).Content.ReadFromJsonAsync<DevicePoll>())!.Jobs);
        (await admin.PostAsJsonAsync("api/admin/jobs", new QueueInstall(deviceId, "my-game"))).EnsureSuccessStatusCode();

        var poll = await (await admin.PostAsJsonAsync("api/devices/poll", heartbeat)).Content.ReadFromJsonAsync<DevicePoll>();
        var job = Assert.Single(poll!.Jobs);
        using var wrong = new HttpRequestMessage(HttpMethod.Post, $"api/devices/{deviceId}/jobs/{job.Id}") { Content = JsonContent.Create(new JobUpdate("complete", "done")), Headers = { { "X-Spara-Device", new string('x', 64) } } };
        // A wrong X-Spara-Device value on the job report gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.SendAsync(wrong)).StatusCode);
        using var report = new HttpRequestMessage(HttpMethod.Post, $"api/devices/{deviceId}/jobs/{job.Id}") { Content = JsonContent.Create(new JobUpdate("complete", "done")), Headers = { { "X-Spara-Device", secret } } };
        (await admin.SendAsync(report)).EnsureSuccessStatusCode();
        // After the report with the right secret, the job's state is complete and later polls no
        // longer return it.
        Assert.Equal("complete", Assert.Single((await admin.GetFromJsonAsync<List<RemoteInstallJob>>("api/admin/jobs"))!).State);
        Assert.Empty((await (await admin.PostAsJsonAsync("api/devices/poll", heartbeat)).Content.ReadFromJsonAsync<DevicePoll>())!.Jobs);
    }

    [Fact]
    public async Task GameWithoutPackageIsMadePortable()
    {
        using var host = new ServerHost();
        var admin = await host.AdminAsync();
        var published = await host.PublishAsync(admin);
        // A manifest from before packages existed has no storage id; its blobs are in the cache.
        var legacy = published with { Id = "old-game", Name = "Old Game", StorageId = null };
        await Json.SaveAsync(Path.Combine(host.Folder, "data", "manifests", "old-game.json"), legacy);

        // A null libraryRoot puts the package under the host's Games folder, which is where the
        // checks below look.
        var response = await admin.PostAsJsonAsync("api/admin/games/old-game/portable", new { libraryRoot = (string?)null });
        response.EnsureSuccessStatusCode();
        var portable = (await response.Content.ReadFromJsonAsync<GameManifest>())!;
        var package = Path.Combine(host.Games, portable.StorageId!);
        // The package's release folder holds the file contents rebuilt from the cached blobs.
        Assert.Equal("launcher My Game", File.ReadAllText(Path.Combine(package, "release", "game.exe")));
        var metadata = JsonSerializer.Deserialize<PortableGame>(File.ReadAllText(Path.Combine(package, "game.json")), Json.Options)!;
        Assert.Equal((portable.StorageId, "old-game"), (metadata.StorageId, metadata.Game.Id));
        // Both the original game and the game just made portable are listed.
        Assert.Equal(2, (await admin.GetFromJsonAsync<List<GameManifest>>("api/games"))!.Count);
    }

    [Fact]
    public async Task BrokenPackageFoldersAreReportedAndTheRestartedScanKeepsGoodGamesAndCovers()
    {
        using var host = new ServerHost();
        var admin = await host.AdminAsync();
        await host.PublishAsync(admin);
        var rally = await host.PublishAsync(admin, "Rally");
        Directory.CreateDirectory(Path.Combine(host.Folder, "data", "covers"));
        File.WriteAllText(Path.Combine(host.Folder, "data", "covers", "shot.jpg"), "cover bytes");
        (await admin.PostAsJsonAsync("api/admin/publish", new PublishRequest { Id = rally.Id, Name = rally.Name, CoverUrl = "/covers/shot.jpg" })).EnsureSuccessStatusCode();

        // A half-copied package whose game.json names another storage id, and one with an invalid package id.
        var copy = Directory.CreateDirectory(Path.Combine(host.Games, Guid.NewGuid().ToString("N"), "release")).Parent!.FullName;
        // This game.json names Rally's storage id rather than the folder it sits in, which is the
        // first of the two expected errors.
        File.Copy(Path.Combine(host.Games, rally.StorageId!, "game.json"), Path.Combine(copy, "game.json"));
        var invalid = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.Combine(host.Games, invalid, "release"));
        // The storage id matches its folder, but the game id "Bad Id" is invalid, which is the
        // second error.
        await Json.SaveAsync(Path.Combine(host.Games, invalid, "game.json"), new PortableGame(1, invalid, new GameManifest { Id = "Bad Id", Name = "Bad" }));
        var rescan = await (await admin.PutAsJsonAsync("api/admin/game-folders", new GameFolders([host.Games]))).Content.ReadFromJsonAsync<LibraryScanResult>();
        // Setting the folders again runs the rescan. Both bad folders are reported, and only the
        // two published games stay listed.
        Assert.Equal(2, rescan!.Errors.Count);
        Assert.Equal(2, (await admin.GetFromJsonAsync<List<GameManifest>>("api/games"))!.Count);

        // A game folder whose import history is unreadable is reported, and the next folder is still listed.
        var more = Directory.CreateDirectory(Path.Combine(host.Folder, "more", "Puzzle")).Parent!.FullName;
        (await admin.PutAsJsonAsync("api/admin/game-folders", new GameFolders([host.Games, more]))).EnsureSuccessStatusCode();
        // Corrupts the import history in the Games folder's .spara-cache after the folders were
        // set, so the next game-folders read reports it.
        File.WriteAllText(Path.Combine(host.Games, ".spara-cache", "imports.json"), "not json");
        var folders = await admin.GetFromJsonAsync<JsonElement>("api/admin/game-folders");
        // Puzzle, in the second folder, is still offered for import despite the error in the first
        // folder.
        Assert.Equal(["Puzzle"], folders.GetProperty("imports").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
        Assert.Contains(host.Games + ": Invalid import history.", folders.GetProperty("scan").GetProperty("errors").EnumerateArray().Select(e => e.GetString()));

        // Rally's manifest and uploaded cover are lost; the restarted server rebuilds both from its package.
        File.Delete(Path.Combine(host.Folder, "data", "manifests", rally.Id + ".json"));
        File.Delete(Path.Combine(host.Folder, "data", "covers", "shot.jpg"));
        // A derived factory starts a new server on the same folder and config, which acts as a
        // restart.
        using var restarted = host.Factory.WithWebHostBuilder(_ => { });
        var again = restarted.CreateClient();
        // The admin's old token is reused, so the session must survive the restart.
        again.DefaultRequestHeaders.Authorization = admin.DefaultRequestHeaders.Authorization;
        var games = (await again.GetFromJsonAsync<List<GameManifest>>("api/games"))!;
        Assert.Equal(["My Game", "Rally"], games.Select(g => g.Name));
        // The cover URL kept in Rally's package serves the deleted cover's bytes again.
        Assert.Equal("cover bytes", await again.GetStringAsync(games[1].CoverUrl));
        var status = await again.GetFromJsonAsync<JsonElement>("api/admin/libraries");
        // The two broken packages are still reported after the restart.
        Assert.Equal(2, status.GetProperty("scan").GetProperty("errors").GetArrayLength());
    }

    [Fact]
    public async Task MissingSignInNonAdminAndBadInputAreRefused()
    {
        using var host = new ServerHost();
        var admin = await host.AdminAsync();
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().GetAsync("api/games")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().GetAsync("api/admin/users")).StatusCode);
        // An unknown token gets 401 as if no token were sent, not 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client("not-a-session").GetAsync("api/games")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().PostAsJsonAsync("api/auth/login", new LoginRequest("admin", "wrong-password-1"))).StatusCode);

        (await admin.PostAsJsonAsync("api/admin/users", new CreateUser("player", "", "player-password-1", false))).EnsureSuccessStatusCode();
        var login = await host.Client().PostAsJsonAsync("api/auth/login", new LoginRequest("player", "player-password-1"));
        var user = host.Client((await login.Content.ReadFromJsonAsync<LoginResult>())!.Token);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("api/admin/users")).StatusCode);
        // The non-admin gets 403 where the admin gets 400 for the same path, so the role check
        // comes before the path is examined.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsJsonAsync("api/admin/import", new ImportGame(host.Folder))).StatusCode);

        // host.Folder is outside the configured game folders, so the import is refused with an
        // error that names them.
        var outside = await admin.PostAsJsonAsync("api/admin/import", new ImportGame(host.Folder));
        Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
        Assert.Contains("configured game folders", (await outside.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync("api/blobs/NOT-A-HASH")).StatusCode);
        // A five-character password is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("api/admin/users", new CreateUser("x", "", "short", false))).StatusCode);

        // Logging out ends the session.
        (await user.PostAsync("api/auth/logout", null)).EnsureSuccessStatusCode();
        // The same client and token are refused once logged out.
        Assert.Equal(HttpStatusCode.Unauthorized, (await user.GetAsync("api/games")).StatusCode);
    }
}

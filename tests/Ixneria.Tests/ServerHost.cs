// Runs the real server start (Program) on a fresh folder holding its config.json and data.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using Ixneria.Core;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Ixneria.Tests;

public sealed class ServerHost : IDisposable
{
    /// <summary>
    /// Each host gets a new temp folder. Without kestrel the server is expected to create
    /// config.json and data here.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("ixneria-server-").FullName;
    /// <summary>
    /// The folder that PublishAsync writes games into and registers as the game folder.
    /// </summary>
    public string Games => Path.Combine(Folder, "games");
    public WebApplicationFactory<Program> Factory { get; }

    public ServerHost(Action<IWebHostBuilder>? configure = null, bool kestrel = false)
    {
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            // Set before the caller's configure runs, so the caller can add settings or override
            // this one.
            builder.UseSetting("config", Path.Combine(Folder, "config.json"));
            configure?.Invoke(builder);
        });
        // Without kestrel the factory's in-memory test server is used, and config.json is left for
        // the server to create.
        if (!kestrel) return;
        // A real socket on a free loopback port, for clients that build their own HttpClient.
        File.WriteAllText(Path.Combine(Folder, "config.json"), $$"""{"serverId":"{{Guid.NewGuid():N}}","dataDirectory":"data","gameFolders":["libraries"],"listenUrl":"http://127.0.0.1:0"}""");
        Factory.UseKestrel();
    }

    /// <summary>
    /// Runs when the test assembly loads, before any test code, so ClientSessions.TestDirectory
    /// already points at a throwaway folder.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepSessionsLocal() => ClientSessions.TestDirectory = Directory.CreateTempSubdirectory("ixneria-sessions-").FullName;

    /// <summary>
    /// Each call makes a new client on the same server. A token adds a Bearer header.
    /// </summary>
    public HttpClient Client(string? token = null)
    {
        var client = Factory.CreateClient();
        if (token is not null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>Sets up the first admin and returns a client signed in as that admin.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        // Setup succeeds only once per server, so a second AdminAsync on the same host throws from
        // EnsureSuccessStatusCode.
        var setup = await Client().PostAsJsonAsync("api/auth/setup", new RegisterRequest("admin", "admin-password-1"));
        setup.EnsureSuccessStatusCode();
        return Client((await setup.Content.ReadFromJsonAsync<LoginResult>())!.Token);
    }

    /// <summary>Writes a game folder under the configured game folder, imports it and returns its manifest.</summary>
    public async Task<GameManifest> PublishAsync(HttpClient admin, string name = "My Game", string visibility = "authenticated")
    {
        var game = Directory.CreateDirectory(Path.Combine(Games, name)).FullName;
        await File.WriteAllTextAsync(Path.Combine(game, "game.exe"), "launcher " + name);
        Directory.CreateDirectory(Path.Combine(game, "data"));
        // "level data " repeated 200 times comes to 2200 bytes of repetitive text, which
        // ServerTests expects to be stored compressed.
        await File.WriteAllTextAsync(Path.Combine(game, "data", "level.txt"), string.Concat(Enumerable.Repeat("level data ", 200)));
        (await admin.PutAsJsonAsync("api/admin/game-folders", new GameFolders([Games]))).EnsureSuccessStatusCode();
        // Import is refused for folders outside the configured game folders, which is why Games is
        // registered first on every call.
        var import = await admin.PostAsJsonAsync("api/admin/import", new ImportGame(game));
        import.EnsureSuccessStatusCode();
        var manifest = (await import.Content.ReadFromJsonAsync<GameManifest>())!;
        // Only a visibility that differs from the one import assigned costs an extra access
        // request, and that reply carries the updated manifest.
        if (visibility == manifest.Access.Visibility) return manifest;
        var access = await admin.PutAsJsonAsync($"api/admin/games/{manifest.Id}/access", new PackageAccess { Visibility = visibility });
        access.EnsureSuccessStatusCode();
        return (await access.Content.ReadFromJsonAsync<GameManifest>())!;
    }

    public void Dispose()
    {
        // The factory is disposed first, so the server stops before its folder is removed.
        Factory.Dispose();
        // If files are still held open, the folder is left behind rather than failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

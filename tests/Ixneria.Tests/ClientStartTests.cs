/*
 * Replays the client's start path against a live server without opening a window. An admin creates
 * a player and publishes a game. A fresh locator then goes through first run with the shipped
 * suggestions, restores sessions, builds a LibraryHub, signs the player in and refreshes. The test
 * passes when the catalog holds only the published game and the settings reloaded from disk keep
 * the user name.
 */
using System.Net.Http.Json;
using Ixneria.Client;
using Ixneria.Core;

namespace Ixneria.Tests;

public class ClientStartTests
{
    [Fact]
    public async Task AfterFirstRunTheClientSignsInAndListsAPublishedGame()
    {
        using var host = new ServerHost(kestrel: true);
        var admin = await host.AdminAsync();
        (await admin.PostAsJsonAsync("api/admin/users", new CreateUser("player", "", "player-password-1", false))).EnsureSuccessStatusCode();
        await host.PublishAsync(admin);
        var url = ClientDataStore.NormalizeServerUrl(admin.BaseAddress!.ToString());

        // What MainWindow does: load, first run (FirstRunWindow's SelectAsync), sessions, hub, sign-in, refresh.
        var temp = Directory.CreateTempSubdirectory("ixneria-client-").FullName;
        var store = new ClientDataStore(Path.Combine(temp, "locator"));
        var location = await store.LoadAsync();
        Assert.True(location.NeedsSelection);
        var suggestions = ServerSuggestions.Load(AppContext.BaseDirectory);
        // servers.json beside the test binaries must list the official library address.
        Assert.Contains(suggestions, s => s.Url == OfficialLibrary.DefaultUrl);
        location = await store.SelectAsync(location, Path.Combine(temp, "data"), "en", AppContext.BaseDirectory, serverUrls: [url], serverSuggestions: suggestions);
        await ClientSessions.RestoreAsync(location.Settings);
        using var hub = new LibraryHub(location.Settings, location.SettingsPath);
        var session = hub.DefaultSession;
        await hub.LoginAsync(session.Id, hub.Profile(session).Name, url, "player", "player-password-1", default);
        await hub.RefreshAllAsync();

        Assert.Equal(["My Game"], hub.Catalog.Select(entry => entry.Game.Name));
        Assert.Equal("player", (await new ClientDataStore(Path.Combine(temp, "locator")).LoadAsync()).Settings.UserName);
    }
}

/*
 * Walks a first run against one locator folder: a fresh store needs a selection, a data folder
 * inside the application folder is refused, and a new store over the same locator then loads the
 * chosen folder's settings.
 */
using Ixneria.Core;

namespace Ixneria.Tests;

public class ClientDataStoreTests
{
    [Fact]
    public async Task FirstRunSelectsADataFolderThatTheNextStartLoads()
    {
        var temp = Directory.CreateTempSubdirectory("ixneria-client-").FullName;
        string locator = Path.Combine(temp, "locator"), application = Path.Combine(temp, "app"), data = Path.Combine(temp, "data");
        var store = new ClientDataStore(locator);
        var first = await store.LoadAsync();
        Assert.True(first.NeedsSelection);

        // The data folder may not lie in the application folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SelectAsync(first, Path.Combine(application, "data"), "en", application));
        await store.SelectAsync(first, data, "en", application, serverUrls: ["http://127.0.0.1:8080/library/"]);

        var next = await new ClientDataStore(locator).LoadAsync();
        Assert.False(next.NeedsSelection);
        Assert.Equal(Path.Combine(data, "client.json"), next.SettingsPath);
        // The trailing slash of the given server URL is gone after the settings are saved and
        // reloaded.
        Assert.Equal((data, "en", "http://127.0.0.1:8080/library"), (next.Settings.DataDirectory, next.Settings.Language, next.Settings.ServerUrl));
        Assert.Equal([Path.Combine(data, "games")], next.Settings.LibraryRoots);
    }
}

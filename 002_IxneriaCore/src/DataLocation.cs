/*
 * Resolves where the client's settings file lives and lets the user move the data folder.
 * LoadAsync takes an explicit path if given; otherwise it uses the first existing client.json
 * among the locator and legacy directories, and a location.json pointer overrides that. It then
 * loads the settings and reports whether a data folder still has to be chosen. SelectAsync
 * validates a new data folder, game folders and server addresses, and checks that the folder is
 * writable. It then merges these choices into the settings, saves them and, without an explicit
 * path, rewrites the pointer in the locator directory.
 */
using System.Text.Json;
namespace Ixneria.Core;
/// <summary>
/// NeedsSelection is true when the loaded DataDirectory is empty; SelectAsync always returns false.
/// </summary>
public sealed record ClientDataLocation(string SettingsPath, ClientSettings Settings, bool NeedsSelection);
public sealed record ClientDataPointer(string SettingsPath);
public sealed class ClientDataStore(string locatorDirectory, string? explicitSettingsPath = null, params string[] legacyLocatorDirectories)
{
    /// <summary>
    /// SelectAsync writes the pointer only here. LoadAsync checks locatorDirectory before the
    /// legacy directories, so after a selection the new pointer shadows any legacy one.
    /// </summary>
    private string PointerPath => Path.Combine(locatorDirectory, "location.json");
    public async Task<ClientDataLocation> LoadAsync()
    {
        // If no candidate exists, the path falls back to locatorDirectory's client.json even
        // though that file is missing, and LoadSettingsAsync receives it as is.
        var settingsPath = explicitSettingsPath is null
            ? new[] { locatorDirectory }.Concat(legacyLocatorDirectories)
                .Select(dir => Path.Combine(dir, "client.json")).FirstOrDefault(File.Exists) ?? Path.Combine(locatorDirectory, "client.json")
            : Path.GetFullPath(explicitSettingsPath);
        if (explicitSettingsPath is null)
        {
            // A pointer found here overrides the client.json chosen above; the search order is the
            // same, with locatorDirectory first.
            var source = new[] { locatorDirectory }.Concat(legacyLocatorDirectories)
                .Select(dir => Path.Combine(dir, "location.json")).FirstOrDefault(File.Exists);
            if (source is not null)
            {
                var pointer = JsonSerializer.Deserialize<ClientDataPointer>(await File.ReadAllTextAsync(source), Json.Options) ?? throw new InvalidDataException("Invalid client data location.");
                // A relative pointer would resolve against the working directory, so it is
                // refused.
                if (!Path.IsPathFullyQualified(pointer.SettingsPath)) throw new InvalidDataException("Client data location must be an absolute path.");
                settingsPath = pointer.SettingsPath;
                // Throwing here, rather than falling back, keeps the client from starting on
                // default settings while the pointed-at drive is detached.
                if (!File.Exists(settingsPath)) throw new FileNotFoundException("Client data is unavailable. Reconnect its drive before starting Ixneria: " + settingsPath);
            }
        }
        var settings = await LibraryClient.LoadSettingsAsync(settingsPath);
        // If a non-empty pointer references an unavailable disk, never invent C:\...\Ixneria.
        if (settings.DataDirectory.Length > 0 && !Directory.Exists(settings.DataDirectory)) throw new DirectoryNotFoundException("Client data drive is unavailable: " + settings.DataDirectory);
        return new(settingsPath, settings, settings.DataDirectory.Length == 0);
    }

    /// <summary>
    /// Returns the full path without a trailing separator. The prefix test appends a separator, so
    /// with the application at D:\App the root D:\App2 passes but D:\App\games is rejected. Both
    /// tests ignore case.
    /// </summary>
    public static string ValidateGameFolder(string root, string applicationDirectory)
    {
        if (!Path.IsPathFullyQualified(root)) throw new InvalidDataException("Game folders must be absolute paths.");
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        SafePath.RejectLinks(full);
        var app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory));
        if (full.Equals(app, StringComparison.OrdinalIgnoreCase) || full.StartsWith(app + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose game folders outside the application installation folder.");
        return full;
    }
    public async Task<ClientDataLocation> SelectAsync(ClientDataLocation current, string directory, string language, string applicationDirectory, IEnumerable<string>? libraryRoots = null, string? preferredRoot = null, IEnumerable<string>? serverUrls = null, IReadOnlyList<ServerSuggestion>? serverSuggestions = null)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new InvalidDataException("Choose an absolute data folder.");
        directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        SafePath.RejectLinks(directory);
        var application = Path.TrimEndingDirectorySeparator(Path.GetFullPath(applicationDirectory));
        if (directory.Equals(application, StringComparison.OrdinalIgnoreCase) || directory.StartsWith(application + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose a data folder outside the application installation folder.");
        // The data folder may not be an installed game's folder or lie inside one.
        if (current.Settings.Installed.Any(g => directory.Equals(g.Directory, StringComparison.OrdinalIgnoreCase) || directory.StartsWith(Path.TrimEndingDirectorySeparator(g.Directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Choose a data folder outside installed games.");
        var selectedRoots = libraryRoots?.Select(root => ValidateGameFolder(root, application)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The count is taken after normalizing and deduplicating, so D:\Games and d:\games\ count
        // as one folder; zero or more than 100 is refused.
        if (selectedRoots is { Count: > 100 or 0 }) throw new InvalidDataException("Choose between 1 and 100 game folders.");
        // preferredRoot is normalized the same way as the roots before the lookup, and it is
        // checked only when roots were passed.
        if (selectedRoots is not null && preferredRoot is not null && !selectedRoots.Contains(Path.TrimEndingDirectorySeparator(Path.GetFullPath(preferredRoot)), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("The main game folder must be one of the selected folders.");
        var selectedServers = serverUrls?.Select(NormalizeServerUrl).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (selectedServers is { Count: > 100 or 0 }) throw new InvalidDataException("Choose between 1 and 100 server addresses.");
        Directory.CreateDirectory(directory);
        // Writing and deleting a uniquely named empty file proves the folder is writable. A write
        // failure propagates, and the finally block still removes any file left behind.
        var probe = SafePath.Inside(directory, ".spara-write-" + Guid.NewGuid().ToString("N"));
        try
        {
            await File.WriteAllTextAsync(probe, "");
        }
        finally
        {
            if (File.Exists(probe))
                File.Delete(probe);
        }
        // With an explicit settings path, the settings stay at that path and only DataDirectory
        // moves.
        var path = explicitSettingsPath is null ? SafePath.Inside(directory, "client.json") : Path.GetFullPath(explicitSettingsPath);
        SafePath.RejectLinks(path);
        // A client.json already in the chosen folder is adopted in place of the current settings,
        // then overridden by the choices below. Otherwise a copy is changed, so a failed step
        // leaves the caller's settings as they were; JSON leaves out the access keys, so those
        // and the profiles holding them are carried over.
        var adopted = File.Exists(path);
        var settings = adopted ? await LibraryClient.LoadSettingsAsync(path) : JsonSerializer.Deserialize<ClientSettings>(JsonSerializer.Serialize(current.Settings, Json.Options), Json.Options)!;
        if (!adopted) { settings.AccessKey = current.Settings.AccessKey; settings.Servers = [.. current.Settings.Servers]; }
        settings.DataDirectory = directory;
        // Any language other than "en" is stored as "cs".
        settings.Language = language == "en" ? "en" : "cs";
        if (selectedServers is not null)
        {
            // Preserve credentials already used by this user profile and survive UI refreshes with a stable id.
            var previousUrl = settings.ServerUrl.TrimEnd('/');
            // Each chosen URL reuses the stored profile with the same URL, ignoring case and a
            // trailing slash. Otherwise a new profile is made, named after a matching suggestion
            // or the URL itself, and it inherits the access key and server id only if its URL is
            // the current ServerUrl. Stored profiles that were not chosen are dropped, and every
            // kept profile is enabled.
            var servers = selectedServers.Select(url => settings.Servers.FirstOrDefault(p => p.Url.TrimEnd('/').Equals(url, StringComparison.OrdinalIgnoreCase))
                ?? new ServerProfile(serverSuggestions?.FirstOrDefault(s => s.Url.Equals(url, StringComparison.OrdinalIgnoreCase))?.Name ?? url, url,
                    previousUrl.Equals(url, StringComparison.OrdinalIgnoreCase) ? settings.AccessKey : "", previousUrl.Equals(url, StringComparison.OrdinalIgnoreCase) ? settings.ActiveServerId : "", true, Guid.NewGuid().ToString("N"))).Select(p => p with { Enabled = true }).ToList();
            var primary = servers.FirstOrDefault(p => p.Url.Equals(previousUrl, StringComparison.OrdinalIgnoreCase)) ?? servers[0];
            settings.Servers = servers;
            settings.ServerUrl = primary.Url;
            settings.AccessKey = primary.AccessKey;
            settings.ActiveProfileId = primary.Id;
            settings.ActiveServerId = primary.ServerId;
            // Switching the primary copies that profile's saved user name and keys, or blanks them
            // when it has no preferences.
            if (!primary.Url.Equals(previousUrl, StringComparison.OrdinalIgnoreCase)) { settings.UserName = primary.Preferences?.UserName ?? ""; settings.LanDiscoveryKey = primary.Preferences?.LanDiscoveryKey ?? ""; settings.PeerPublicKey = primary.Preferences?.PeerPublicKey ?? ""; }
        }
        if (selectedRoots is not null)
        {
            foreach (var root in selectedRoots) Directory.CreateDirectory(root);
            settings.LibraryRoots = selectedRoots;
            settings.PreferredRoot = preferredRoot is null ? selectedRoots[0] : Path.TrimEndingDirectorySeparator(Path.GetFullPath(preferredRoot));
            // Only profiles that already have Preferences get the new roots.
            for (var i = 0; i < settings.Servers.Count; i++)
                if (settings.Servers[i].Preferences is { } saved)
                    settings.Servers[i] = settings.Servers[i] with { Preferences = saved with { LibraryRoots = [.. selectedRoots], PreferredRoot = settings.PreferredRoot } };
        }
        // This also runs when no roots were passed and the stored settings have none. A games
        // folder inside the data folder then becomes the only root, and saved preferences with
        // empty root lists get it as well.
        if (settings.LibraryRoots.Count == 0)
        {
            var first = SafePath.Inside(directory, "games");
            Directory.CreateDirectory(first);
            settings.LibraryRoots.Add(first);
            settings.PreferredRoot = first;
            for (var i = 0; i < settings.Servers.Count; i++)
                if (settings.Servers[i].Preferences is { LibraryRoots: { Count: 0 } } saved)
                    settings.Servers[i] = settings.Servers[i] with { Preferences = saved with { LibraryRoots = [first], PreferredRoot = first } };
        }
        // The settings are saved before the pointer, because a pointer to a file not yet written
        // would make LoadAsync throw FileNotFoundException.
        await Json.SaveAsync(path, settings);
        if (explicitSettingsPath is null)
            await Json.SaveAsync(PointerPath, new ClientDataPointer(path));
        return new(path, settings, false);
    }
    public static string NormalizeServerUrl(string address)
    {
        address = address.Trim();
        if (address.Length == 0)
            throw new InvalidDataException("Enter a server address.");
        if (!address.Contains("://", StringComparison.Ordinal))
        {
            var host = address.Split(['/', ':'])[0].ToLowerInvariant();
            var https = host is "server-eu.example" or "server-cz.example";
            address = (https ? "https://" : "http://") + address;
        }
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Port == 0 || uri.Host.Length == 0 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("Use an HTTP(S) server address without credentials, query or fragment.");
        return uri.AbsoluteUri.TrimEnd('/');
    }
}

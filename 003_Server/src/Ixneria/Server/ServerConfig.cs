/*
 * Reads the server settings from a JSON file, checks them, and rewrites only the specific file
 * entries it changes. LoadAsync writes a starter file if none exists, deletes obsolete key
 * entries, then resolves every folder against the config file's directory and checks them.
 * SaveLibraryRootsAsync edits the same file as a JSON tree, so entries it does not touch are kept,
 * and it updates the in-memory lists only after the write. When gameFolders is present, loading
 * uses that one list as both library and source folders; otherwise separate libraryRoots and
 * sourceRoots entries are used.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Ixneria.Core;

namespace Ixneria.Server;

public sealed class ServerConfig
{
    public string ServerId { get; set; } = null!;
    public string Name { get; set; } = "Ixneria";
    public bool AllowAnonymousAccess { get; set; }
    public List<string> TrustedProxies { get; set; } = [];
    public string ListenUrl { get; set; } = "http://0.0.0.0:8080/";
    public string DataDirectory { get; set; } = null!;
    /// <summary>
    /// These lists are never serialized directly; LoadAsync fills them from gameFolders or the
    /// separate file entries.
    /// </summary>
    [JsonIgnore] public List<string> SourceRoots { get; set; } = null!;
    [JsonIgnore] public List<string> LibraryRoots { get; set; } = null!;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? GameFolders { get; set; }
    /// <summary>
    /// Set only by LoadAsync; SaveLibraryRootsAsync needs it to find the file and to resolve
    /// relative folders.
    /// </summary>
    [JsonIgnore] public string ConfigPath { get; private set; } = null!;

    /// <summary>
    /// All checks run before the file is read or written, so a rejected list leaves both the file
    /// and this object unchanged.
    /// </summary>
    public async Task SaveLibraryRootsAsync(List<string> roots, List<string>? sources, CancellationToken ct, bool unified = false)
    {
        if (roots.Count > 100) throw new InvalidDataException("At most 100 server library folders are supported.");
        // Example: "libraries/" and "libraries" next to /srv/s/config.json both become
        // /srv/s/libraries, which is kept once.
        var resolved = roots.Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r, Path.GetDirectoryName(ConfigPath)!))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var root in resolved)
        {
            SafePath.RejectLinks(root);
            // In unified mode, roots may nest inside each other, but they still may not overlap
            // the data directory.
            if (Overlaps(root, DataDirectory) || (!unified && resolved.Any(other => other != root && Overlaps(root, other))))
                throw new InvalidDataException("Library folders cannot overlap each other or the server data directory.");
        }
        var node = JsonNode.Parse(await File.ReadAllTextAsync(ConfigPath, ct)) ?? throw new InvalidDataException("Invalid server configuration.");
        // The file stores roots as they were given, so relative paths stay relative; removing the
        // other layout's keys keeps LoadAsync from mixing the two modes.
        if (unified) { node["gameFolders"] = JsonSerializer.SerializeToNode(roots, Json.Options); node.AsObject().Remove("libraryRoots"); node.AsObject().Remove("sourceRoots"); }
        else { node.AsObject().Remove("gameFolders"); node["libraryRoots"] = JsonSerializer.SerializeToNode(roots, Json.Options); }
        List<string>? resolvedSources = null;
        if (sources != null)
        {
            if (sources.Count > 100) throw new InvalidDataException("At most 100 source folders are supported.");
            // Sources are resolved like roots, but they keep any trailing separator and get only
            // the link check.
            resolvedSources = sources.Select(r => Path.GetFullPath(r, Path.GetDirectoryName(ConfigPath)!)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var root in resolvedSources) SafePath.RejectLinks(root);
            if (!unified) node["sourceRoots"] = JsonSerializer.SerializeToNode(sources, Json.Options);
        }
        await Json.SaveAsync(ConfigPath, node, ct);
        // In-memory state changes only after a successful save.
        LibraryRoots = resolved;
        GameFolders = unified ? [.. resolved] : null;
        if (resolvedSources != null) SourceRoots = resolvedSources;
    }

    /// <summary>
    /// The appended separator stops /data/games2 from matching /data/games, while /data/games/x
    /// does match it.
    /// </summary>
    private static bool Overlaps(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase)
        || a.StartsWith(Path.TrimEndingDirectorySeparator(b) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || b.StartsWith(Path.TrimEndingDirectorySeparator(a) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    public static async Task<ServerConfig> LoadAsync(string path)
    {
        path = Path.GetFullPath(path);
        if (!File.Exists(path))
        {
            var created = new ServerConfig { ServerId = Guid.NewGuid().ToString("N"), DataDirectory = "data", GameFolders = ["libraries"] };
            await Json.SaveAsync(path, created);
            Console.WriteLine($"Created configuration: {path}");
            Console.WriteLine("Open the server website to create the first administrator account.");
        }
        var source = await File.ReadAllTextAsync(path);
        var document = JsonNode.Parse(source)!.AsObject();
        // Matching ignores case, and the file is rewritten only when something was removed.
        var obsolete = document.Select(p => p.Key).Where(k => k.Equals("adminKey", StringComparison.OrdinalIgnoreCase) || k.Equals("accessKey", StringComparison.OrdinalIgnoreCase)).ToList();
        if (obsolete.Count > 0)
        {
            foreach (var key in obsolete) document.Remove(key);
            await Json.SaveAsync(path, document);
        }
        var config = JsonSerializer.Deserialize<ServerConfig>(document, Json.Options) ?? throw new InvalidDataException("Invalid server configuration.");
        if (config.Name == "SaTeam") config.Name = "Ixneria";
        // Precedence: gameFolders, then the separate entry, then the default of ["libraries"] for
        // library roots or an empty list for source roots.
        config.LibraryRoots = config.GameFolders ?? document["libraryRoots"]?.Deserialize<List<string>>(Json.Options) ?? ["libraries"];
        config.SourceRoots = config.GameFolders ?? document["sourceRoots"]?.Deserialize<List<string>>(Json.Options) ?? [];
        // "N" format means 32 hex digits without hyphens or braces.
        if (!Guid.TryParseExact(config.ServerId, "N", out _)) throw new InvalidDataException("ServerId must be a GUID in N format.");
        if (config.TrustedProxies.Any(proxy => !IPAddress.TryParse(proxy, out _))) throw new InvalidDataException("TrustedProxies must contain IP addresses.");
        config.DataDirectory = Path.GetFullPath(config.DataDirectory, Path.GetDirectoryName(path)!);
        config.SourceRoots = config.SourceRoots.Select(r => Path.GetFullPath(r, Path.GetDirectoryName(path)!)).ToList();
        config.ConfigPath = path;
        // Uses the same normalization as SaveLibraryRootsAsync, so loaded and saved lists compare
        // alike.
        config.LibraryRoots = config.LibraryRoots.Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r, Path.GetDirectoryName(path)!))).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var root in config.LibraryRoots)
            if (Overlaps(root, config.DataDirectory) || (config.GameFolders == null && config.LibraryRoots.Any(other => other != root && Overlaps(root, other))))
                throw new InvalidDataException("Library folders cannot overlap each other or the server data directory.");
        // Keeps GameFolders equal to the resolved library list.
        if (config.GameFolders != null) config.GameFolders = [.. config.LibraryRoots];
        Directory.CreateDirectory(config.DataDirectory);
        return config;
    }
}

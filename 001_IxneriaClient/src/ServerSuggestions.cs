/*
 * Reads the servers offered on first run from servers.json beside the client. The file ships with
 * the client and holds the official library; a missing file offers none.
 */
using System.IO;
using System.Text.Json;
using Ixneria.Core;

namespace Ixneria.Client;

public static class ServerSuggestions
{
    public static IReadOnlyList<ServerSuggestion> Load(string directory)
    {
        var path = Path.Combine(directory, "servers.json");
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<ServerSuggestion>>(File.ReadAllText(path), Json.Options) ?? [];
    }
}

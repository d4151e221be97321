/*
 * Saves each device's access tokens and user names, for the main server and for each server
 * profile, into one JSON file per device, and loads them back into the settings. SaveAsync builds
 * two maps under the same keys and writes them. RestoreAsync reads that file, puts the tokens back
 * and clears each name that has no token. Both methods find the file through SessionPath, so they
 * must see the same DeviceId and TestDirectory.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixneria.Core;

public static class ClientSessions
{
    /// <summary>
    /// When set, session files go straight into this folder and the legacy folder is never checked.
    /// </summary>
    public static string? TestDirectory { get; set; }

    /// <summary>Map key kept apart per profile and URL: "master" or "profile:" plus the id, then '|', which a URL cannot hold.</summary>
    private static string TokenKey(string profile, string url) => profile + "|" + url.TrimEnd('/').ToLowerInvariant();

    private static string SessionPath(ClientSettings settings)
    {
        // The file name is the lowercase hex SHA-256 of DeviceId, so each device gets its own
        // 64-character name.
        var file = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(settings.DeviceId))) + ".json";
        if (TestDirectory is not null) return Path.Combine(TestDirectory, file);
        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var ixneria = Path.Combine(localData, "Ixneria", "Sessions", file);
        var legacy = Path.Combine(localData, "PrireLor", "Sessions", file);
        // The legacy path is chosen only when it holds the file and the Ixneria path does not.
        return File.Exists(ixneria) || !File.Exists(legacy) ? ixneria : legacy;
    }

    public static Task SaveAsync(ClientSettings settings, CancellationToken ct)
    {
        // The key includes the server URL, so after ServerUrl changes the restore finds no token.
        var tokens = new Dictionary<string, string> { [TokenKey("master", settings.ServerUrl)] = settings.AccessKey };
        var names = new Dictionary<string, string> { [TokenKey("master", settings.ServerUrl)] = settings.UserName };
        foreach (var srv in settings.Servers)
        {
            tokens[TokenKey("profile:" + srv.Id, srv.Url)] = srv.AccessKey;
            names[TokenKey("profile:" + srv.Id, srv.Url)] = srv.Preferences?.UserName ?? "";
        }
        return Json.SaveAsync(SessionPath(settings), new LocalSessions(tokens, names), ct);
    }

    public static async Task RestoreAsync(ClientSettings settings)
    {
        var path = SessionPath(settings);
        Dictionary<string, string> tokens = new(), names = new();
        try
        {
            if (File.Exists(path))
            {
                var json = await File.ReadAllTextAsync(path);
                var parsed = System.Text.Json.JsonSerializer.Deserialize<LocalSessions>(json, Json.Options);
                tokens = parsed?.Tokens ?? new();
                names = parsed?.Names ?? new();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        // A missing, unreadable or malformed file leaves both maps empty, which clears every token
        // and name here.
        settings.AccessKey = tokens.GetValueOrDefault(TokenKey("master", settings.ServerUrl), "") ?? "";
        // With a token but no saved name, the current UserName is kept.
        settings.UserName = settings.AccessKey.Length == 0 ? "" : names.GetValueOrDefault(TokenKey("master", settings.ServerUrl), settings.UserName);
        for (var i = 0; i < settings.Servers.Count; i++)
        {
            var srv = settings.Servers[i];
            var token = tokens.GetValueOrDefault(TokenKey("profile:" + srv.Id, srv.Url), "") ?? "";
            // Each profile record is copied with `with` and written back into the list, and a null
            // Preferences stays null.
            settings.Servers[i] = srv with { AccessKey = token, Preferences = srv.Preferences is null ? null : srv.Preferences with
            {
                UserName = token.Length == 0 ? "" : names.GetValueOrDefault(TokenKey("profile:" + srv.Id, srv.Url), srv.Preferences.UserName),
            } };
        }
    }

    private sealed record LocalSessions(Dictionary<string, string> Tokens, Dictionary<string, string> Names);
}

/*
 * Lays out portable game packages in a client library root the way the server's library scan
 * reads them: a 32-hex-digit storage-id folder holding game.json and release. A move of a legacy
 * install into a package is bracketed by a .sateam-move.json journal naming the source folder;
 * RecoverAsync finishes or drops such a journal when the settings are next loaded.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixneria.Core;

public static class PortableLayout
{
    public sealed record MoveJournal(string Source);

    /// <summary>
    /// The folder name is stable for one server and game id, so a conversion repeated after an
    /// interruption finds the same package.
    /// </summary>
    public static string PackageDirectory(string libraryRoot, string serverId, string gameId) =>
        SafePath.Inside(libraryRoot, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(serverId + "/" + gameId)))[..32]);

    /// <summary>
    /// True only for a path strictly below root, ignoring case.
    /// </summary>
    public static bool Within(string path, string root) =>
        Path.GetFullPath(path).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Points every installed game in source, or below it, at the same place under release.
    /// </summary>
    public static void Relocate(ClientSettings settings, string source, string release)
    {
        foreach (var game in settings.Installed)
        {
            if (game.Directory.Equals(source, StringComparison.OrdinalIgnoreCase)) game.Directory = release;
            else if (Within(game.Directory, source)) game.Directory = Path.Combine(release, Path.GetRelativePath(source, game.Directory));
        }
    }

    /// <summary>
    /// A journal whose source is gone while release exists marks a finished move whose settings
    /// were not saved: the settings are relocated and saved. A journal whose source still exists
    /// and release does not marks a move that never happened. Either way the journal is deleted;
    /// any other state is left for the user to resolve.
    /// </summary>
    public static async Task RecoverAsync(ClientSettings settings, string settingsPath)
    {
        foreach (var game in settings.Installed.ToList())
        {
            if (game.LibraryRoot.Length == 0 || game.ServerId.Length == 0) continue;
            var package = PackageDirectory(game.LibraryRoot, game.ServerId, game.Manifest.Id);
            var journalPath = SafePath.Inside(package, ".sateam-move.json");
            if (!File.Exists(journalPath)) continue;
            var journal = JsonSerializer.Deserialize<MoveJournal>(await File.ReadAllTextAsync(journalPath), Json.Options);
            var release = SafePath.Inside(package, "release");
            if (journal is null) continue;
            if (Directory.Exists(release) && !Directory.Exists(journal.Source))
            {
                Relocate(settings, journal.Source, release);
                await Json.SaveAsync(settingsPath, settings);
                File.Delete(journalPath);
            }
            else if (Directory.Exists(journal.Source) && !Directory.Exists(release)) File.Delete(journalPath);
        }
    }
}

public sealed partial class LibraryClient
{
    /// <summary>
    /// Writes game.json in the form GameStore.SavePortableAsync writes, with the folder name as
    /// storage id and the active server as source, marked as an installed snapshot.
    /// </summary>
    private async Task SavePortableInstallationAsync(string package, GameManifest manifest, CancellationToken ct)
    {
        var storageId = Path.GetFileName(package);
        await Json.SaveAsync(SafePath.Inside(package, "game.json"), new PortableGame(1, storageId, manifest with { StorageId = storageId }) { SourceServerId = settings.ActiveServerId, InstalledSnapshot = true }, ct);
    }
}

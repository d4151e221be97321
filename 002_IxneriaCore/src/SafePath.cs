/*
 * Path checks shared by the client and the server. Inside joins a relative path to a root and
 * refuses any result outside that root; RejectLinks refuses symbolic links and other reparse
 * points; ValidateRelative and ValidateId check names that come from manifests, requests and
 * import histories; ValidateManifest applies them to a whole manifest.
 */
using System.Text.RegularExpressions;

namespace Ixneria.Core;

public static partial class SafePath
{
    public static string Inside(string root, string relative)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(relative, full);
        if (!path.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path leaves its folder: " + relative);
        return path;
    }

    /// <summary>
    /// A missing path passes, so callers may check a file before it exists.
    /// </summary>
    public static void RejectLinks(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (info.Exists && (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint))) throw new IOException("Links are not supported: " + path);
    }

    public static void ValidateRelative(string path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.Split('/', '\\').Any(part => part is "" or "..")) throw new InvalidDataException("Invalid relative path: " + path);
    }

    /// <summary>
    /// Lowercase letters and digits in hyphen-separated runs, at most 64 characters: the form
    /// GameStore.Slug makes, with or without a numeric suffix.
    /// </summary>
    public static void ValidateId(string? id)
    {
        if (id is null || id.Length > 64 || !IdPattern().IsMatch(id)) throw new InvalidDataException("Invalid package ID: " + id);
    }

    [GeneratedRegex("^[a-z0-9]+(-[a-z0-9]+)*$")]
    private static partial Regex IdPattern();

    /// <summary>
    /// Every file has a distinct relative path, a size and a 64-digit SHA-256; every executable is
    /// one of those files; an add-on names a valid base game and install folder.
    /// </summary>
    public static void ValidateManifest(GameManifest manifest)
    {
        ValidateId(manifest.Id);
        if (manifest.BaseGameId is not null) { ValidateId(manifest.BaseGameId); if (manifest.InstallSubdirectory.Length > 0) ValidateRelative(manifest.InstallSubdirectory); }
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            ValidateRelative(file.Path);
            if (!paths.Add(file.Path) || file.Size < 0 || file.TransferSize < 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(char.IsAsciiHexDigit)) throw new InvalidDataException("Invalid manifest file: " + file.Path);
        }
        foreach (var exe in manifest.Executables)
        {
            ValidateRelative(exe);
            if (!paths.Contains(exe)) throw new InvalidDataException("Executable is not part of the package: " + exe);
        }
    }
}

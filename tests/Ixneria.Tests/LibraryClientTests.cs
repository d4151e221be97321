/*
 * Checks LibraryClient against real temporary folders. The tests cover verifying installed files
 * against a manifest's hashes, promoting a loose install into a PortableLayout package, finishing
 * or dropping a half-done move when settings load, and refusing paths that leave their folder.
 * WriteGame builds the same two-file game each time. It returns a manifest whose sizes and SHA-256
 * values come from the written bytes, so verification passes until a test edits a file. One test
 * then gives the promoted package to a ServerHost as a library root to show that the server lists
 * it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Ixneria.Core;

namespace Ixneria.Tests;

public class LibraryClientTests
{
    /// <summary>
    /// A 32-character hex id, used as ServerId in settings, installs and package paths.
    /// </summary>
    private const string ServerId = "0123456789abcdef0123456789abcdef";

    /// <summary>Writes an installed game folder and returns the manifest that describes it.</summary>
    private static GameManifest WriteGame(string directory)
    {
        Directory.CreateDirectory(Path.Combine(directory, "data"));
        File.WriteAllText(Path.Combine(directory, "game.exe"), "launcher");
        File.WriteAllText(Path.Combine(directory, "data", "level.txt"), "level data");
        var files = new[] { "data/level.txt", "game.exe" }.Select(path =>
        {
            var bytes = File.ReadAllBytes(Path.Combine(directory, path));
            // Size and the fourth argument both take the raw byte length, and the last flag is
            // false.
            return new GameFile(path, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length, false);
        }).ToList();
        // Files are listed in path order, data/level.txt before game.exe, and game.exe is the only
        // executable.
        return new GameManifest { Id = "old-game", Name = "Old Game", Files = files, Executables = ["game.exe"] };
    }

    [Fact]
    public async Task VerifyFindsTheOneDamagedFile()
    {
        var directory = Directory.CreateTempSubdirectory("ixneria-game-").FullName;
        var manifest = WriteGame(directory);
        Assert.True((await LibraryClient.VerifyAsync(manifest, directory)).IsValid);

        // The length stays at 10 bytes and only one character changes, so only the hash can catch
        // the damage.
        File.WriteAllText(Path.Combine(directory, "data", "level.txt"), "level dat!");
        var result = await LibraryClient.VerifyAsync(manifest, directory);
        Assert.False(result.IsValid);
        Assert.Equal(["data/level.txt"], result.InvalidFiles);
        // ValidBytes counts only files that still match. game.exe adds its 8 bytes ("launcher"),
        // and the damaged 10-byte level file adds nothing.
        Assert.Equal(manifest.Files.Single(f => f.Path == "game.exe").Size, result.ValidBytes);
    }

    [Fact]
    public async Task LegacyInstallIsPromotedToAPackageTheServerScanLists()
    {
        var root = Directory.CreateTempSubdirectory("ixneria-library-").FullName;
        var legacy = Path.Combine(root, "Old Game");
        // A legacy install: Directory is a plain named folder under the root, not a package
        // folder.
        var game = new InstalledGame { ServerId = ServerId, Manifest = WriteGame(legacy), Directory = legacy, LibraryRoot = root };
        var settingsPath = Path.Combine(root, "client.json");
        var settings = new ClientSettings { ActiveServerId = ServerId, LibraryRoots = [root], Installed = [game] };
        // The client is disposed before the checks. The promotion is expected to move the folder,
        // write game.json and save settings to settingsPath.
        using (var client = new LibraryClient(settings, settingsPath)) await client.MakeInstallationPortableAsync(game);

        var package = PortableLayout.PackageDirectory(root, ServerId, "old-game");
        // Directory is updated on the same InstalledGame object, pointing at the package's release
        // folder.
        Assert.Equal(Path.Combine(package, "release"), game.Directory);
        Assert.False(Directory.Exists(legacy));
        // The package holds exactly game.json and release, compared in sorted order.
        Assert.Equal(["game.json", "release"], Directory.EnumerateFileSystemEntries(package).Select(Path.GetFileName).Order());
        var portable = JsonSerializer.Deserialize<PortableGame>(File.ReadAllText(Path.Combine(package, "game.json")), Json.Options)!;
        Assert.Equal((Path.GetFileName(package), ServerId, "old-game", true), (portable.StorageId, portable.SourceServerId, portable.Game.Id, portable.InstalledSnapshot));
        // Reloading from disk shows the new directory was saved, not only set in memory.
        Assert.Equal(game.Directory, (await LibraryClient.LoadSettingsAsync(settingsPath)).Installed.Single().Directory);

        // A server given this folder as a library root loads the package.
        using var host = new ServerHost();
        var admin = await host.AdminAsync();
        (await admin.PutAsJsonAsync("api/admin/libraries", new ServerLibraries([root], []))).EnsureSuccessStatusCode();
        var listed = Assert.Single((await admin.GetFromJsonAsync<List<GameManifest>>("api/games"))!);
        // StorageId is the package folder name, so the server's listing ties back to the folder
        // the client wrote.
        Assert.Equal(("old-game", Path.GetFileName(package)), (listed.Id, listed.StorageId));
    }

    [Fact]
    public async Task InterruptedMovesAreFinishedOrDroppedOnLoad()
    {
        var root = Directory.CreateTempSubdirectory("ixneria-library-").FullName;
        var package = PortableLayout.PackageDirectory(root, ServerId, "old-game");
        var moved = Path.Combine(root, "Moved Game");
        var settingsPath = Path.Combine(root, "client.json");
        // Settings point at the folder before the move, and the journal written into the package
        // records that same path.
        var game = new InstalledGame { ServerId = ServerId, Manifest = new GameManifest { Id = "old-game" }, Directory = moved, LibraryRoot = root };
        await Json.SaveAsync(settingsPath, new ClientSettings { ActiveServerId = ServerId, Installed = [game] });
        await Json.SaveAsync(Path.Combine(package, ".sateam-move.json"), new PortableLayout.MoveJournal(moved));

        // The move never happened: the source is still there, so the journal is dropped and the path kept.
        Directory.CreateDirectory(moved);
        // With the source folder still present, loading keeps the old path and removes the
        // journal.
        Assert.Equal(moved, (await LibraryClient.LoadSettingsAsync(settingsPath)).Installed.Single().Directory);
        Assert.False(File.Exists(Path.Combine(package, ".sateam-move.json")));

        // The folder was moved but the settings were not saved: they are pointed at release.
        await Json.SaveAsync(Path.Combine(package, ".sateam-move.json"), new PortableLayout.MoveJournal(moved));
        // Simulates a finished move: the source is gone, release exists, and the settings still
        // name the old path.
        Directory.Move(moved, Path.Combine(package, "release"));
        // The first load repairs the path. The second reads back what was saved, which shows the
        // repaired path reached client.json and not only memory.
        await LibraryClient.LoadSettingsAsync(settingsPath);
        Assert.Equal(Path.Combine(package, "release"), (await LibraryClient.LoadSettingsAsync(settingsPath)).Installed.Single().Directory);
        Assert.False(File.Exists(Path.Combine(package, ".sateam-move.json")));
    }

    [Fact]
    public async Task PathsAndManifestsThatLeaveTheirFolderAreRefused()
    {
        var root = Directory.CreateTempSubdirectory("ixneria-safe-").FullName;
        // Both parent traversal and an absolute path make Inside throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SafePath.Inside(root, "../outside.txt"));
        Assert.Throws<InvalidDataException>(() => SafePath.Inside(root, "/etc/passwd"));
        // The empty segment left by a doubled slash is refused.
        Assert.Throws<InvalidDataException>(() => SafePath.ValidateRelative("data//level.txt"));
        // "Old Game" is refused as an id, while lowercase hyphenated ids such as old-game are
        // accepted elsewhere in these tests.
        Assert.Throws<InvalidDataException>(() => SafePath.ValidateId("Old Game"));
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.GetTempPath());
        // A directory symlink makes RejectLinks throw IOException, a different exception type from
        // the path checks.
        Assert.Throws<IOException>(() => SafePath.RejectLinks(Path.Combine(root, "link")));

        var manifest = WriteGame(Path.Combine(root, "game"));
        // An executable missing from the file list, or a file path that leaves the game folder,
        // makes VerifyAsync throw instead of reporting invalid files. The with copies keep the
        // written folder unchanged.
        await Assert.ThrowsAsync<InvalidDataException>(() => LibraryClient.VerifyAsync(manifest with { Executables = ["setup.exe"] }, Path.Combine(root, "game")));
        await Assert.ThrowsAsync<InvalidDataException>(() => LibraryClient.VerifyAsync(manifest with { Files = [manifest.Files[0] with { Path = "../game.exe" }] }, Path.Combine(root, "game")));
    }
}

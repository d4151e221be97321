/*
 * Imports game folders from configured roots into packages whose files are stored once per SHA-256
 * hash in a cache folder, each with a Brotli copy kept only when it is smaller. ImportGameAsync
 * picks or reuses an id and calls PublishAsync; under libraryLock, PublishSnapshotAsync hashes and
 * caches the source, WritePackageAsync rebuilds the package's release folder from blobs and writes
 * game.json, and the manifest is saved under the data directory. The packages map ties ids to
 * storage ids and folders, and FindAsync and ListAsync hide any manifest whose package is not
 * present there and on disk. SetAccessAsync and MakePortableAsync rewrite manifests and portable
 * metadata under the same lock.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixneria.Core;

namespace Ixneria.Server;

public sealed partial class GameStore
{
    /// <summary>
    /// Serializes ImportGameAsync, so two imports cannot both read the same import history and each
    /// pick an id for the same folder.
    /// </summary>
    private readonly SemaphoreSlim importLock = new(1);
    private ServerConfig config;
    /// <summary>
    /// Held only around hashing and caching in PublishSnapshotAsync; in the shown caller it is
    /// taken while libraryLock is held, so the lock order is libraryLock then publishLock.
    /// </summary>
    private readonly SemaphoreSlim publishLock = new(1);
    /// <summary>
    /// Guards configuration saves and every write of manifests and package folders; SemaphoreSlim
    /// is not reentrant, so no method here takes it while already holding it.
    /// </summary>
    private readonly SemaphoreSlim libraryLock = new(1);
    /// <summary>
    /// Maps package id to storage id and folder, with keys compared ignoring case; PublishAsync and
    /// MakePortableAsync fill it, and Available reads it to decide which manifests are shown.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, LibraryPackage> packages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last scan outcome, empty at start; GameFolderStatusAsync copies its errors and appends its
    /// own without changing this field.
    /// </summary>
    private LibraryScanResult scanResult = new(0, []);
    /// <summary>
    /// Library and source roots merged with case-insensitive duplicates removed; import checks and
    /// the status listing treat each of these as a parent of game folders.
    /// </summary>
    private List<string> AllGameFolders() => [.. config.LibraryRoots.Concat(config.SourceRoots).Distinct(StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// One import history entry: a folder name directly under a root and the package id it was
    /// imported as.
    /// </summary>
    private sealed record ImportedSource(string Directory, string GameId);
    /// <summary>
    /// Each root keeps its own import history in its .spara-cache folder, beside its blobs.
    /// </summary>
    private static string ImportIndex(string root) => SafePath.Inside(root, ".spara-cache/imports.json");

    /// <summary>
    /// A missing file means no imports; a file over 4 MiB (4L &lt;&lt; 20 = 4,194,304 bytes) or
    /// malformed JSON becomes InvalidDataException, and a single bad entry rejects the whole
    /// history rather than being skipped.
    /// </summary>
    private static async Task<List<ImportedSource>> ReadImportsAsync(string root, CancellationToken ct)
    {
        var path = ImportIndex(root);
        if (!File.Exists(path)) return [];
        if (new FileInfo(path).Length > 4L << 20) throw new InvalidDataException("Import history is too large.");
        List<ImportedSource>? imports;
        try { imports = JsonSerializer.Deserialize<List<ImportedSource>>(await File.ReadAllTextAsync(path, ct), Json.Options); }
        catch (JsonException error) { throw new InvalidDataException("Invalid import history.", error); }
        foreach (var import in imports ?? [])
        {
            // Entries are matched against bare folder names under the root, so an empty field or a
            // '/' in the folder name is refused.
            if (import is null || string.IsNullOrWhiteSpace(import.Directory) || string.IsNullOrWhiteSpace(import.GameId) || import.Directory.Contains('/')) throw new InvalidDataException("Invalid import history entry.");
            SafePath.ValidateRelative(import.Directory);
            SafePath.ValidateId(import.GameId);
        }
        // A history file holding JSON null also yields an empty list.
        return imports ?? [];
    }

    /// <summary>
    /// Lists every configured folder, known packages, and each ordinary subfolder as an import
    /// candidate carrying its earlier game id when the root's history has one. A failure in one
    /// root or one subfolder is recorded as an error and the walk goes on; at most 10000 candidates
    /// are gathered across all roots.
    /// </summary>
    public async Task<object> GameFolderStatusAsync(CancellationToken ct)
    {
        List<string> folders = AllGameFolders(), errors = [.. scanResult.Errors];
        List<ImportCandidate> imports = [];
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in folders)
        {
            // The cap counts across roots; once reached, remaining roots are skipped without
            // another message.
            if (imports.Count >= 10000) break;
            try
            {
                SafePath.RejectLinks(root);
                // A root that does not exist yet is skipped silently rather than reported.
                if (!Directory.Exists(root)) continue;
                var recorded = await ReadImportsAsync(root, ct);
                foreach (var directory in Directory.EnumerateDirectories(root))
                {
                    ct.ThrowIfCancellationRequested();
                    if (imports.Count >= 10000) { errors.Add("Too many source folders. Choose more specific game folders."); break; }
                    var name = Path.GetFileName(directory);
                    // Skips hidden folders, 32-hex-digit names like the storage-id folders
                    // PublishAsync creates, folders that are themselves configured roots, and
                    // folders already listed through another root; seen.Add runs last, so only
                    // folders passing the other tests are marked.
                    if (name.StartsWith('.') || Guid.TryParseExact(name, "N", out _) || folders.Contains(directory, StringComparer.OrdinalIgnoreCase) || !seen.Add(directory)) continue;
                    try
                    {
                        SafePath.RejectLinks(directory);
                        SafePath.ValidateRelative(name);
                        // A folder with the .sateam-installing marker is left out, matching how
                        // Available hides packages carrying it.
                        if (File.Exists(SafePath.Inside(directory, ".sateam-installing"))) continue;
                        // Matching ignores case, so a folder renamed only in case keeps its game
                        // id.
                        var existing = recorded.FirstOrDefault(i => i.Directory.Equals(name, StringComparison.OrdinalIgnoreCase));
                        imports.Add(new ImportCandidate(name, directory, existing?.GameId));
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException) { errors.Add(directory + ": " + error.Message); }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { errors.Add(root + ": " + error.Message); }
        }
        // Scan pairs the last import count with the combined errors; packages and candidates are
        // sorted for a stable listing.
        return new { Folders = folders, Packages = packages.Values.OrderBy(p => p.Id).ToList(), Imports = imports.OrderBy(i => i.Name).ToList(), Scan = new LibraryScanResult(scanResult.Imported, errors) };
    }

    /// <summary>
    /// Saves the same list as both library and source roots (final argument true), and releases
    /// libraryLock before ScanLibrariesAsync runs.
    /// </summary>
    public async Task<LibraryScanResult> ConfigureGameFoldersAsync(GameFolders request, CancellationToken ct)
    {
        await libraryLock.WaitAsync(ct);
        try { await config.SaveLibraryRootsAsync(request.Folders, request.Folders, ct, true); } finally { libraryLock.Release(); }
        return await ScanLibrariesAsync(ct);
    }

    /// <summary>
    /// Publishes a folder directly inside a configured root, reusing the id in that root's history
    /// so a reimport updates the same package, or else deriving a new id from the folder name. A
    /// first import passes createOnly, so an id taken meanwhile fails instead of overwriting; the
    /// history is saved only after publishing succeeds.
    /// </summary>
    public async Task<GameManifest> ImportGameAsync(ImportGame request, CancellationToken ct)
    {
        // Full path without a trailing separator, so Path.GetDirectoryName gives a parent
        // comparable with the configured root strings.
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.Directory));
        SafePath.RejectLinks(directory);
        var parent = Path.GetDirectoryName(directory);
        if (parent is null || !AllGameFolders().Contains(parent, StringComparer.OrdinalIgnoreCase) || !Directory.Exists(directory)) throw new InvalidDataException("Select a game inside one of the configured game folders.");
        var name = Path.GetFileName(directory);
        SafePath.ValidateRelative(name);
        // Same exclusions as the status listing, so only folders offered as candidates can be
        // imported.
        if (name.StartsWith('.') || Guid.TryParseExact(name, "N", out _) || AllGameFolders().Contains(directory, StringComparer.OrdinalIgnoreCase) || File.Exists(SafePath.Inside(directory, ".sateam-installing"))) throw new InvalidDataException("Choose an ordinary game folder. Ixneria packages are loaded automatically.");
        await importLock.WaitAsync(ct);
        try
        {
            // When config.GameFolders is null, the current roots are first saved as game folders,
            // which also runs a scan.
            if (config.GameFolders is null)
                await ConfigureGameFoldersAsync(new GameFolders(AllGameFolders()), ct);
            var imports = await ReadImportsAsync(parent, ct);
            var imported = imports.FirstOrDefault(i => i.Directory.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A recorded id whose manifest is missing or unavailable gives no existing data, so
            // the package is republished under that id with the folder name and default settings.
            var existing = imported is null ? null : await FindAsync(imported.GameId, ct);
            string? id = imported?.GameId;
            if (id is null)
            {
                var slug = Slug(name);
                id = slug;
                // First free id by manifest file: "My Game" gives my-game, then my-game-2,
                // my-game-3 while those manifests exist.
                for (int suffix = 2; File.Exists(ManifestPath(id)); suffix++) id = $"{slug}-{suffix.ToString(CultureInfo.InvariantCulture)}";
            }
            SafePath.ValidateId(id);
            // Keeps only earlier chosen executables still present in the folder; an empty list
            // lets PublishSnapshotAsync fall back to every .exe.
            var executables = existing?.Executables.Where(path => File.Exists(SafePath.Inside(directory, path))).ToList() ?? [];
            var manifest = await PublishAsync(new PublishRequest { Id = id, Name = existing?.Name ?? name, Description = existing?.Description ?? "", CoverUrl = existing?.CoverUrl ?? "", Access = existing?.Access ?? new PackageAccess(), SourceDirectory = directory, LibraryRoot = parent, Executables = executables, BaseGameId = existing?.BaseGameId, InstallSubdirectory = existing?.InstallSubdirectory ?? "" }, ct, createOnly: imported is null);
            // Drops any older entry for this folder name so the history holds one id per folder.
            imports.RemoveAll(i => i.Directory.Equals(name, StringComparison.OrdinalIgnoreCase));
            imports.Add(new ImportedSource(name, manifest.Id));
            await Json.SaveAsync(ImportIndex(parent), imports, ct);
            return manifest;
        }
        finally { importLock.Release(); }
    }

    /// <summary>
    /// Decomposes accents and drops them, keeps a-z and 0-9, turns each run of other characters
    /// into one hyphen, stops at 40 characters and trims hyphens: "Café Déjà Vu!" gives
    /// cafe-deja-vu. If the result fails ValidateId, for instance when nothing was kept, "game-"
    /// plus eight random hex digits is returned instead.
    /// </summary>
    internal static string Slug(string name)
    {
        var result = new StringBuilder();
        foreach (var c in name.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) result.Append(c);
            else if (result.Length > 0 && result[^1] != '-') result.Append('-');
            // Checked after each character, so the slug never passes 40; a hyphen left at the cut
            // is removed by the Trim below.
            if (result.Length == 40) break;
        }
        string value = result.ToString().Trim('-');
        try { SafePath.ValidateId(value); return value; } catch (InvalidDataException) { return "game-" + Guid.NewGuid().ToString("N")[..8]; }
    }

    public GameStore(ServerConfig config) => this.config = config;

    public string BlobPath(string hash, bool compressed = false)
    {
        // Accepts only 64 lowercase hex digits, the form Convert.ToHexStringLower gives for a
        // SHA-256. Returns the first library cache holding the blob, else the data directory path
        // whether or not the file exists there.
        if (hash.Length != 64 || !hash.All(c => char.IsAsciiHexDigitLower(c))) throw new InvalidDataException("Invalid blob hash.");
        foreach (var root in config.LibraryRoots)
        {
            var path = CacheBlobPath(Path.Combine(root, ".spara-cache"), hash, compressed);
            if (File.Exists(path)) return path;
        }
        return CacheBlobPath(config.DataDirectory, hash, compressed);
    }

    /// <summary>
    /// Raw blob at blobs/&lt;hash&gt;, Brotli copy at blobs/&lt;hash&gt;.br inside the given cache
    /// folder.
    /// </summary>
    private static string CacheBlobPath(string cache, string hash, bool compressed = false) => SafePath.Inside(cache, "blobs/" + hash + (compressed ? ".br" : ""));
    /// <summary>
    /// Manifests live under the data directory, one per id, whichever library holds the package.
    /// </summary>
    private string ManifestPath(string id)
    {
        SafePath.ValidateId(id);
        return SafePath.Inside(config.DataDirectory, "manifests/" + id + ".json");
    }

    /// <summary>
    /// Checks the policy with the same limits as publishing, then writes the package's game.json
    /// when the package is in the map, and then the manifest file, so a failure writing game.json
    /// leaves the manifest unchanged.
    /// </summary>
    public async Task<GameManifest> SetAccessAsync(string id, PackageAccess access, CancellationToken ct)
    {
        if (access.Visibility is not ("public" or "authenticated" or "restricted") || access.AllowedUserIds.Count > 1000) throw new InvalidDataException("Invalid package access policy.");
        await libraryLock.WaitAsync(ct);
        try
        {
            var manifest = await FindAsync(id, ct) ?? throw new InvalidDataException("Unknown package.");
            manifest = manifest with { Access = access };
            if (packages.TryGetValue(id, out var package)) await SavePortableAsync(package.Directory, manifest, ct);
            await Json.SaveAsync(ManifestPath(id), manifest, ct);
            return manifest;
        }
        finally { libraryLock.Release(); }
    }

    /// <summary>
    /// Null when no manifest file exists or the manifest is unavailable; ManifestPath throws on an
    /// invalid id.
    /// </summary>
    public async Task<GameManifest?> FindAsync(string id, CancellationToken ct)
    {
        var path = ManifestPath(id);
        GameManifest? manifest = File.Exists(path) ? JsonSerializer.Deserialize<GameManifest>(await File.ReadAllTextAsync(path, ct), Json.Options) : null;
        return manifest is not null && Available(manifest) ? manifest : null;
    }

    /// <summary>
    /// Reads every manifest file, drops JSON null and unavailable ones, and sorts by name in the
    /// current culture ignoring case.
    /// </summary>
    public async Task<List<GameManifest>> ListAsync(CancellationToken ct)
    {
        var dir = Path.Combine(config.DataDirectory, "manifests");
        if (!Directory.Exists(dir)) return [];
        var manifests = new List<GameManifest>();
        foreach (var path in Directory.EnumerateFiles(dir, "*.json"))
            if (JsonSerializer.Deserialize<GameManifest>(await File.ReadAllTextAsync(path, ct), Json.Options) is { } manifest && Available(manifest)) manifests.Add(manifest);
        return manifests.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Validates the request and source folder, then copies each file into the chosen cache, hashes
    /// it, stores it once under its hash with an optional Brotli copy, and returns a manifest with
    /// a fresh 12-hex-digit Version; it writes no manifest or package folder itself. With
    /// snapshotFiles the list comes from that snapshot instead of a directory walk, and each file
    /// must match its recorded size and hash.
    /// </summary>
    private async Task<GameManifest> PublishSnapshotAsync(PublishRequest request, string storageId, CancellationToken ct, string? libraryRoot = null, IReadOnlyList<GameFile>? snapshotFiles = null)
    {
        SafePath.ValidateId(request.Id);
        if (request.Access.Visibility is not ("public" or "authenticated" or "restricted") || request.Access.AllowedUserIds.Count > 1000) throw new InvalidDataException("Invalid package access policy.");
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 200 || request.Description.Length > 20_000) throw new InvalidDataException("A name (max. 200 characters) and description (max. 20000) are required.");
        // The cover must be empty, an uploaded /covers/ path, or an absolute http or https URL.
        if (!string.IsNullOrEmpty(request.CoverUrl) && !request.CoverUrl.StartsWith("/covers/", StringComparison.Ordinal) && (!Uri.TryCreate(request.CoverUrl, UriKind.Absolute, out var coverUrl) || coverUrl.Scheme is not ("http" or "https"))) throw new InvalidDataException("Use an HTTP(S) image URL or upload an image.");
        var source = Path.GetFullPath(request.SourceDirectory);
        SafePath.RejectLinks(source);
        // Source must be a configured source root or below it, or a known package's release
        // folder; the separator suffix stops a root such as D:\Games from admitting D:\Games2.
        if (!config.SourceRoots.Any(r => source.Equals(Path.TrimEndingDirectorySeparator(r), StringComparison.OrdinalIgnoreCase) || source.StartsWith(Path.TrimEndingDirectorySeparator(r) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) && !packages.Values.Any(p => source.Equals(Path.Combine(p.Directory, "release"), StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("SourceDirectory must be inside a configured SourceRoots folder.");
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Source folder does not exist.");
        var sourcePrefix = Path.TrimEndingDirectorySeparator(source) + Path.DirectorySeparatorChar;
        // Source may not be, contain or lie in a library cache, nor be or contain a package
        // folder; a package's release folder passes because it lies below the package folder.
        if (config.LibraryRoots.Any(r => { var cache = Path.Combine(r, ".spara-cache"); return cache.Equals(source, StringComparison.OrdinalIgnoreCase) || cache.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase) || source.StartsWith(cache + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }) || packages.Values.Any(p => p.Directory.Equals(source, StringComparison.OrdinalIgnoreCase) || p.Directory.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Publish game contents from release, not a library, game metadata folder or cache.");
        var data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(config.DataDirectory));
        // The data directory may be the cache written below, so it may not be the source or lie
        // inside it.
        if (data.Equals(source, StringComparison.OrdinalIgnoreCase) || data.StartsWith(Path.TrimEndingDirectorySeparator(source) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The server data directory cannot be inside a published source folder.");
        await publishLock.WaitAsync(ct);
        try
        {
            // An add-on must name an existing base game that is not itself an add-on and not this
            // package, and its install subfolder must be a valid relative path.
            if (request.BaseGameId is not null)
            {
                SafePath.ValidateRelative(request.InstallSubdirectory);
                var baseGame = await FindAsync(request.BaseGameId, ct);
                if (baseGame is null || baseGame.BaseGameId is not null || baseGame.Id == request.Id) throw new InvalidDataException("Choose an existing base game.");
            }
            var snapshotByPath = snapshotFiles?.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            var paths = snapshotFiles is not null ? snapshotFiles.Select(f => SafePath.Inside(source, f.Path)).ToList() : EnumerateSource(source);
            if (paths.Count > 100000 || paths.Count == 0) throw new InvalidDataException("A package must contain between 1 and 100000 files.");
            var relative = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every path is checked before any copying, so a link, a bad name, or two paths
            // differing only in case stop the publish before the cache is touched.
            foreach (var file in paths)
            {
                SafePath.RejectLinks(file);
                var path = Path.GetRelativePath(source, file).Replace('\\', '/');
                SafePath.ValidateRelative(path);
                if (!relative.Add(path)) throw new InvalidDataException("Duplicate case-insensitive path: " + path);
            }
            // A library root sends blobs to its own cache, otherwise to the data directory;
            // BlobPath searches both places.
            var cache = libraryRoot is null ? config.DataDirectory : SafePath.Inside(libraryRoot, ".spara-cache");
            Directory.CreateDirectory(SafePath.Inside(cache, "blobs"));
            var files = new List<GameFile>();
            // Ordinal order keeps the Files list in the same order for the same tree.
            foreach (var file in paths.Order(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                // Each file is copied to a unique temp name first, so the hash comes from one
                // stable copy and a blob only appears once complete.
                var temp = SafePath.Inside(cache, "blobs/" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    await using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous))
                    await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
                        await input.CopyToAsync(output, ct);
                    string hash;
                    await using (var stream = File.OpenRead(temp))
                        hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
                    var blob = CacheBlobPath(cache, hash);
                    var relativePath = Path.GetRelativePath(source, file).Replace('\\', '/');
                    var size = new FileInfo(temp).Length;
                    // A snapshot file missing from the snapshot, or with a different size or hash,
                    // stops the publish before it is cached.
                    if (snapshotByPath is not null && (!snapshotByPath.TryGetValue(relativePath, out var expectedFile) || expectedFile.Size != size || !expectedFile.Sha256.Equals(hash, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Installed client file must be verified or repaired before importing: " + relativePath);
                    // Content already cached keeps the existing blob; the unused temp copy is
                    // deleted in finally.
                    if (!File.Exists(blob)) File.Move(temp, blob);
                    var compressed = CacheBlobPath(cache, hash, true);
                    if (!File.Exists(compressed))
                    {
                        await using (var input = File.OpenRead(blob))
                        await using (var output = File.Create(temp + ".br"))
                        await using (var brotli = new BrotliStream(output, CompressionLevel.SmallestSize))
                            await input.CopyToAsync(brotli, ct);
                        // The Brotli copy is kept only when smaller: a 1000-byte file compressing
                        // to 1010 bytes stores no .br, and its entry lists 1000 with
                        // compressedReady false unless an earlier publish stored one.
                        if (new FileInfo(temp + ".br").Length < size) File.Move(temp + ".br", compressed);
                    }
                    var compressedReady = File.Exists(compressed);
                    files.Add(new GameFile(relativePath, size, hash, compressedReady ? new FileInfo(compressed).Length : size, compressedReady));
                }
                finally { if (File.Exists(temp)) File.Delete(temp); if (File.Exists(temp + ".br")) File.Delete(temp + ".br"); }
            }
            var manifest = new GameManifest { StorageId = storageId, Id = request.Id, Name = request.Name.Trim(), Description = request.Description, CoverUrl = request.CoverUrl, Access = request.Access, PublishedAt = DateTimeOffset.UtcNow, Version = Guid.NewGuid().ToString("N")[..12], Files = files, BaseGameId = request.BaseGameId };
            manifest = manifest with { InstallSubdirectory = request.BaseGameId is null ? "" : request.InstallSubdirectory };
            // Explicit executables win; otherwise every .exe at any depth is listed, which may be
            // none.
            manifest = manifest with { Executables = request.Executables.Count > 0 ? request.Executables : files.Where(f => f.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Select(f => f.Path).ToList() };
            SafePath.ValidateManifest(manifest);
            return manifest;
        }
        finally { publishLock.Release(); }
    }

    /// <summary>
    /// Walks the tree depth first with an explicit stack. The limit counts files found plus folders
    /// still queued, so a large tree stops past 100000 entries without being read in full.
    /// </summary>
    private static List<string> EnumerateSource(string source)
    {
        // Reject links in the tree, but still include hidden files packaged by users.
        var files = new List<string>();
        var pending = new Stack<string>();
        pending.Push(source);
        while (pending.TryPop(out var directory))
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                SafePath.RejectLinks(entry);
                if (Directory.Exists(entry)) pending.Push(entry);
                else files.Add(entry);
                if (files.Count + pending.Count > 100000) throw new InvalidDataException("Package is too large (max. 100000 files).");
            }
        }
        return files;
    }

    /// <summary>
    /// Snapshot of roots, known packages sorted by id, and the last scan result.
    /// </summary>
    public object LibraryStatus() => new { LibraryRoots = config.LibraryRoots, SourceRoots = config.SourceRoots, Packages = packages.Values.OrderBy(p => p.Id).ToList(), Scan = scanResult };

    /// <summary>
    /// Manifests without a StorageId are always shown; otherwise the map must hold the package with
    /// the same storage id, and its folder needs game.json and release and no install marker.
    /// </summary>
    private bool Available(GameManifest game) => game.StorageId is null || packages.TryGetValue(game.Id, out var package) && package.StorageId == game.StorageId && File.Exists(Path.Combine(package.Directory, "game.json")) && Directory.Exists(Path.Combine(package.Directory, "release")) && !File.Exists(Path.Combine(package.Directory, ".sateam-installing"));

    /// <summary>
    /// Saves separate library and source roots with the final flag false, and rescans after
    /// releasing the lock.
    /// </summary>
    public async Task<LibraryScanResult> ConfigureLibrariesAsync(ServerLibraries request, CancellationToken ct)
    {
        await libraryLock.WaitAsync(ct);
        try { await config.SaveLibraryRootsAsync(request.LibraryRoots, request.SourceRoots, ct, false); }
        finally { libraryLock.Release(); }
        return await ScanLibrariesAsync(ct);
    }

    /// <summary>
    /// A new package gets a random storage id and a folder of that name in the chosen root; an
    /// existing one keeps both and must stay in its current root. The snapshot is built first, then
    /// release and game.json are rewritten, then the map and manifest file are updated, so a
    /// failure before those last steps leaves the old manifest in place.
    /// </summary>
    public async Task<GameManifest> PublishAsync(PublishRequest request, CancellationToken ct, bool createOnly = false)
    {
        await libraryLock.WaitAsync(ct);
        try
        {
            SafePath.ValidateId(request.Id);
            packages.TryGetValue(request.Id, out var existing);
            if (createOnly && (existing is not null || File.Exists(ManifestPath(request.Id)))) throw new InvalidDataException("Package ID already exists. Refresh the import list and try again.");
            // An explicit root wins; otherwise an existing package's current root, or the first
            // library root for a new one.
            var root = ChooseRoot(request.LibraryRoot ?? (existing is null ? null : Path.GetDirectoryName(existing.Directory)));
            if (existing is not null && !root.Equals(Path.GetDirectoryName(existing.Directory), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Move the complete game folder to another library and rescan before updating it.");
            var storageId = existing?.StorageId ?? Guid.NewGuid().ToString("N");
            var directory = existing?.Directory ?? SafePath.Inside(root, storageId);
            if (existing is null && Directory.Exists(directory)) throw new InvalidDataException("Game folder already exists.");
            // With no source, an existing package republishes from its own release folder, which
            // PublishSnapshotAsync accepts as a known package's release; a new package needs a
            // source.
            if (string.IsNullOrWhiteSpace(request.SourceDirectory)) request = request with { SourceDirectory = existing is null ? throw new InvalidDataException("Choose a source folder.") : Path.Combine(directory, "release") };
            var manifest = await PublishSnapshotAsync(request, storageId, ct, root);
            await WritePackageAsync(directory, manifest, ct);
            packages[manifest.Id] = new LibraryPackage(manifest.Id, storageId, directory);
            await Json.SaveAsync(ManifestPath(manifest.Id), manifest, ct);
            return manifest;
        }
        finally { libraryLock.Release(); }
    }

    /// <summary>
    /// FindAsync must see the game as available, which for a manifest with a StorageId means it is
    /// already in the map and is returned unchanged. Any other game gets a new storage id and
    /// folder in a library root, its files are written there from blobs, and then the map and
    /// manifest are updated.
    /// </summary>
    public async Task<GameManifest> MakePortableAsync(string id, string? libraryRoot, CancellationToken ct)
    {
        await libraryLock.WaitAsync(ct);
        try
        {
            var game = await FindAsync(id, ct) ?? throw new InvalidDataException("Unknown package.");
            if (packages.ContainsKey(id)) return game;
            var storageId = Guid.NewGuid().ToString("N");
            var directory = SafePath.Inside(ChooseRoot(libraryRoot), storageId);
            game = game with { StorageId = storageId };
            await WritePackageAsync(directory, game, ct);
            packages[id] = new LibraryPackage(id, storageId, directory);
            await Json.SaveAsync(ManifestPath(id), game, ct);
            return game;
        }
        finally { libraryLock.Release(); }
    }


    /// <summary>
    /// An empty request means the first library root; otherwise the full path must equal a
    /// configured root ignoring case, and anything else, or no roots at all, throws.
    /// </summary>
    private string ChooseRoot(string? requested)
    {
        var root = string.IsNullOrWhiteSpace(requested) ? config.LibraryRoots.FirstOrDefault() : Path.TrimEndingDirectorySeparator(Path.GetFullPath(requested));
        if (root is null || !config.LibraryRoots.Contains(root, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a configured server library folder.");
        SafePath.RejectLinks(root);
        return root;
    }

    /// <summary>
    /// Builds release from blobs in a hidden staging folder, then swaps: the old release moves to a
    /// backup, the stage becomes release, and game.json is written. If the swap or game.json fails,
    /// the old release is moved back; the backup is deleted only after success, and the stage is
    /// cleaned up either way.
    /// </summary>
    private async Task WritePackageAsync(string directory, GameManifest game, CancellationToken ct)
    {
        SafePath.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        var stage = SafePath.Inside(directory, ".release-" + Guid.NewGuid().ToString("N"));
        var release = SafePath.Inside(directory, "release");
        var backup = SafePath.Inside(directory, ".previous-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        bool swapped = false, hadPrevious = Directory.Exists(release);
        try
        {
            foreach (var file in game.Files)
            {
                var target = SafePath.Inside(stage, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Reads the raw blob, found in any library cache or the data directory.
                await using var input = File.OpenRead(BlobPath(file.Sha256));
                // CreateNew fails on an existing target rather than overwriting it.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true);
                await input.CopyToAsync(output, ct);
            }
            if (hadPrevious) await MoveDirectoryAsync(release, backup, ct);
            try
            {
                await MoveDirectoryAsync(stage, release, ct);
                swapped = true;
            }
            catch { if (hadPrevious) await MoveDirectoryAsync(backup, release, default); throw; }
            try { await SavePortableAsync(directory, game, ct); }
            catch
            {
                // The new release returns to the stage name so finally deletes it, and the old
                // release is restored.
                await MoveDirectoryAsync(release, stage, default);
                if (hadPrevious) await MoveDirectoryAsync(backup, release, default);
                swapped = false;
                throw;
            }
        }
        finally
        {
            await CleanupDirectoryAsync(stage);
            if (swapped) await CleanupDirectoryAsync(backup);
        }
    }

    /// <summary>
    /// Retries on IO or access errors with waits of 50, 100, 200, 400 and 800 ms; after the sixth
    /// failed attempt it returns without throwing and the folder stays.
    /// </summary>
    internal static async Task CleanupDirectoryAsync(string path)
    {
        for (int attempt = 0; ; attempt++)
        {
            if (!Directory.Exists(path)) return;
            SafePath.RejectLinks(path);
            try
            {
                Directory.Delete(path, true);
                return;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                if (attempt == 5) return;
                await Task.Delay(50 * (1 << attempt));
            }
        }
    }

    /// <summary>
    /// Retries like CleanupDirectoryAsync, but the sixth failure is thrown, since callers restore the
    /// previous release when a move fails.
    /// </summary>
    private static async Task MoveDirectoryAsync(string from, string to, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Move(from, to);
                return;
            }
            catch (Exception error) when (attempt < 5 && error is IOException or UnauthorizedAccessException)
            {
                await Task.Delay(50 * (1 << attempt), ct);
            }
        }
    }

    /// <summary>
    /// Rebuilds the package map from the storage-id folders of every library root that hold
    /// game.json and release and no install marker. A package whose manifest is missing or names
    /// another storage id is published again from its release folder, checked against the file
    /// list in its game.json. A failing folder is recorded as an error and the scan goes on.
    /// </summary>
    public async Task<LibraryScanResult> ScanLibrariesAsync(CancellationToken ct)
    {
        await libraryLock.WaitAsync(ct);
        try
        {
            packages.Clear();
            List<string> errors = [];
            foreach (var root in config.LibraryRoots.Where(Directory.Exists))
            {
                foreach (var directory in Directory.EnumerateDirectories(root))
                {
                    var storageId = Path.GetFileName(directory);
                    if (!Guid.TryParseExact(storageId, "N", out _) || !File.Exists(Path.Combine(directory, "game.json")) || !Directory.Exists(Path.Combine(directory, "release")) || File.Exists(Path.Combine(directory, ".sateam-installing"))) continue;
                    try
                    {
                        SafePath.RejectLinks(directory);
                        var portable = JsonSerializer.Deserialize<PortableGame>(await File.ReadAllTextAsync(Path.Combine(directory, "game.json"), ct), Json.Options) ?? throw new InvalidDataException("Empty game.json.");
                        if (portable.StorageId != storageId || portable.Game is null) throw new InvalidDataException("game.json does not belong to this folder.");
                        var game = portable.Game;
                        SafePath.ValidateManifest(game);
                        if (packages.ContainsKey(game.Id)) throw new InvalidDataException("Another folder already holds package " + game.Id + ".");
                        packages[game.Id] = new LibraryPackage(game.Id, storageId, directory);
                        var path = ManifestPath(game.Id);
                        var known = File.Exists(path) ? JsonSerializer.Deserialize<GameManifest>(await File.ReadAllTextAsync(path, ct), Json.Options) : null;
                        if (known?.StorageId == storageId) continue;
                        var cover = game.CoverUrl.StartsWith("/covers/", StringComparison.Ordinal) || game.CoverUrl.StartsWith("http", StringComparison.Ordinal) ? game.CoverUrl : "";
                        try
                        {
                            // The reverse of SavePortableAsync: the package's own cover file goes
                            // back into the data folder's covers, named after the package id.
                            if (cover.Length == 0 && game.CoverUrl.Length > 0 && File.Exists(SafePath.Inside(directory, game.CoverUrl)))
                            {
                                cover = "/covers/" + game.Id + Path.GetExtension(game.CoverUrl);
                                Directory.CreateDirectory(SafePath.Inside(config.DataDirectory, "covers"));
                                File.Copy(SafePath.Inside(directory, game.CoverUrl), SafePath.Inside(config.DataDirectory, cover[1..]), true);
                            }
                            var manifest = await PublishSnapshotAsync(new PublishRequest { Id = game.Id, Name = game.Name, Description = game.Description, CoverUrl = cover, Access = game.Access, SourceDirectory = Path.Combine(directory, "release"), Executables = game.Executables, BaseGameId = game.BaseGameId, InstallSubdirectory = game.InstallSubdirectory }, storageId, ct, root, game.Files);
                            await Json.SaveAsync(path, manifest, ct);
                        }
                        catch { packages.TryRemove(game.Id, out _); throw; }
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { errors.Add(directory + ": " + error.Message); }
                }
            }
            return scanResult = new LibraryScanResult(packages.Count, errors);
        }
        finally { libraryLock.Release(); }
    }

    /// <summary>
    /// Copies an uploaded cover into the package as cover plus its extension and refers to it by
    /// that relative name; other cover URLs are kept. InstalledSnapshot and SourceServerId are
    /// carried over from any existing game.json, so republishing does not reset them.
    /// </summary>
    private async Task SavePortableAsync(string directory, GameManifest game, CancellationToken ct)
    {
        var portable = game;
        if (game.CoverUrl.StartsWith("/covers/", StringComparison.Ordinal))
        {
            var file = game.CoverUrl[8..];       // Named relative to the data directory's covers folder.
            SafePath.ValidateRelative(file);
            var source = SafePath.Inside(config.DataDirectory, "covers/" + file);
            if (File.Exists(source))
            {
                var cover = "cover" + Path.GetExtension(file);
                File.Copy(source, SafePath.Inside(directory, cover), true);
                portable = game with { CoverUrl = cover };
            }
        }
        var metadataPath = SafePath.Inside(directory, "game.json");
        var existing = File.Exists(metadataPath) ? JsonSerializer.Deserialize<PortableGame>(await File.ReadAllTextAsync(metadataPath, ct), Json.Options) : null;
        // Written with version 1 and the StorageId of the manifest passed in.
        await Json.SaveAsync(metadataPath, new PortableGame(1, game.StorageId, portable) { InstalledSnapshot = existing?.InstalledSnapshot == true, SourceServerId = existing?.SourceServerId }, ct);
    }
}

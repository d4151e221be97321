/*
 * Wraps one game library server behind a single HttpClient whose base address and bearer header
 * come from the shared ClientSettings. Calls that succeed, such as login, logout, connect and
 * legacy promotion, change those settings and then persist them through SaveAsync. Download and
 * Installed filter the settings lists by the active server. MatchesAsync does every size-and-hash
 * check, and both VerifyAsync and the package copy reuse it. Converting an install to a portable
 * package needs a clean verification first, then moves or copies the release, then writes portable
 * metadata. Launch and ChooseLibraryRoot are static and use no server state.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixneria.Core;

public sealed partial class LibraryClient : IDisposable
{
    private readonly HttpClient http;
    private readonly ClientSettings settings;
    private readonly string settingsPath;
    /// <summary>
    /// Optional persistence override; when null, SaveAsync writes the settings as JSON to
    /// settingsPath instead.
    /// </summary>
    private readonly Func<CancellationToken, Task>? save;

    /// <summary>
    /// Matches on both the active server and the manifest id, so a pending download of the same
    /// game id from another server is not returned; null when none match.
    /// </summary>
    public PendingDownload? Download(string id) => settings.Downloads.FirstOrDefault(d => d.ServerId == settings.ActiveServerId && d.Manifest.Id == id);

    /// <summary>
    /// The file name uses the lowercased hash, so two files of one download with the same Sha256
    /// share a single .part path.
    /// </summary>
    public static string PartialPath(PendingDownload download, GameFile file) => SafePath.Inside(download.LibraryRoot, $".spara-staging/{download.ServerId}/{download.Manifest.Id}/{file.Sha256.ToLowerInvariant()}.part");

    private static long PartialLength(PendingDownload download, GameFile file)
    {
        var path = PartialPath(download, file);
        if (!File.Exists(path)) return 0;
        long length = new FileInfo(path).Length;
        // A partial longer than the expected file cannot be a prefix of it, so it counts as
        // nothing downloaded: a 120-byte .part for a 100-byte file yields 0, while 60 bytes yields
        // 60.
        return length <= file.Size ? length : 0;
    }

    public ILanSource? LanSource { get; set; }

    public LibraryClient(ClientSettings settings, string settingsPath, Func<CancellationToken, Task>? save = null)
    {
        this.settings = settings;
        this.settingsPath = settingsPath;
        this.save = save;
        var baseUri = new Uri(settings.ServerUrl.TrimEnd('/') + "/");
        if ((baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps) || !string.IsNullOrEmpty(baseUri.UserInfo) || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment)) throw new InvalidDataException("Use an HTTP(S) server URL without credentials, query or fragment.");
        http = new HttpClient(OfficialLibrary.Transport(baseUri))
        { BaseAddress = baseUri, Timeout = Timeout.InfiniteTimeSpan };
        // An empty access key sends no Authorization header until LoginAsync sets one.
        http.DefaultRequestHeaders.Authorization = settings.AccessKey.Length > 0 ? new AuthenticationHeaderValue("Bearer", settings.AccessKey) : null;
    }

    public static async Task<ClientSettings> LoadSettingsAsync(string path)
    {
        var text = File.Exists(path) ? await File.ReadAllTextAsync(path) : null;
        // A missing file yields default settings, and a file holding JSON null also falls back to
        // new settings.
        var result = text is null ? new ClientSettings() : JsonSerializer.Deserialize<ClientSettings>(text, Json.Options) ?? new();
        await ClientSessions.RestoreAsync(result);
        // Only when the raw text mentioned an accessKey property (case-insensitive) is the file
        // rewritten right away from the restored settings.
        if (text?.Contains("\"accessKey\"", StringComparison.OrdinalIgnoreCase) == true) await Json.SaveAsync(path, result);
        // Every loaded download starts paused, whatever state was saved.
        foreach (var d in result.Downloads) d.State = "paused";
        await PortableLayout.RecoverAsync(result, path);
        return result;
    }

    public Task SaveAsync(CancellationToken ct = default) => save?.Invoke(ct) ?? Json.SaveAsync(settingsPath, settings, ct);

    public async Task<LoginResult> LoginAsync(string userName, string password, CancellationToken ct)
    {
        using var response = await http.PostAsJsonAsync("api/auth/login", new LoginRequest(userName, password), Json.Options, ct);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<LoginResult>(Json.Options, ct) ?? throw new InvalidDataException("Invalid login response.");
        // Settings and the default header change together, so later requests on this client carry
        // the new token before the save runs.
        settings.AccessKey = result.Token; settings.UserName = result.UserName;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", result.Token);
        await SaveAsync(ct);
        return result;
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        using var response = await http.PostAsync("api/auth/logout", null, ct);
        response.EnsureSuccessStatusCode();
        // Local credentials are cleared only after the server accepts the logout; a failure status
        // throws above and leaves the key and header in place.
        settings.AccessKey = "";
        settings.UserName = "";
        http.DefaultRequestHeaders.Authorization = null;
        await SaveAsync(ct);
    }

    public async Task<byte[]> CoverAsync(string url, CancellationToken ct)
    {
        var coverUri = new Uri(http.BaseAddress!, url.StartsWith("/covers/", StringComparison.Ordinal) ? url[1..] : url);
        if (coverUri.Scheme != Uri.UriSchemeHttp && coverUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Invalid cover URL.");
        using var external = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Covers on the server's scheme, host and port use the authenticated client; any other
        // host gets a fresh client with no bearer header that does not follow redirects.
        using var response = await (coverUri.GetLeftPart(UriPartial.Authority) == http.BaseAddress!.GetLeftPart(UriPartial.Authority) ? http : external).GetAsync(coverUri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The size check runs before each write, so exactly 5 MiB is accepted while 5 MiB plus
            // one byte throws, whatever length the server declared.
            if (memory.Length + read > 5 * 1024 * 1024) throw new InvalidDataException("Cover image is too large.");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }

    public async Task<DevicePoll> PollAsync(CancellationToken ct)
    {
        var roots = settings.LibraryRoots.Select(root =>
        {
            // Reports free space of the drive holding each root; -1 marks a root whose lookup
            // threw IOException, while other exceptions propagate out of PollAsync.
            try { return new DiskStatus(root, new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace); }
            catch (IOException) { return new DiskStatus(root, -1); }
        }).ToList();
        using var response = await http.PostAsJsonAsync(
            "api/devices/poll",
            new DeviceHeartbeat(settings.DeviceId, settings.DeviceSecret, Environment.MachineName, roots, settings.PreferredRoot, settings.Language, settings.DownloadLimitKiB, settings.LanSharingEnabled, settings.AllowRemoteInstalls, settings.AllowRemoteUpdates, settings.ConfirmRemoteRequests, Environment.UserName),
            Json.Options,
            ct);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<DevicePoll>(Json.Options, ct) ?? throw new InvalidDataException("Invalid device response.");
    }

    public async Task ReportJobAsync(string id, string state, string message, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/devices/{settings.DeviceId}/jobs/{id}");
        // The device secret travels in its own header alongside the bearer token from the default
        // headers.
        request.Headers.Add("X-Spara-Device", settings.DeviceSecret);
        request.Content = JsonContent.Create(new JobUpdate(state, message), options: Json.Options);
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
    }

    private async Task ReportBoundedAsync(string id, string state, string message)
    {
        // Caps the report at 10 seconds regardless of any caller token, since the method takes
        // none.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await ReportJobAsync(id, state, message, timeout.Token);
    }

    public async Task<ServerInfo> ConnectAsync(CancellationToken ct = default)
    {
        var info = await http.GetFromJsonAsync<ServerInfo>("api/info", Json.Options, ct) ?? throw new InvalidDataException("Invalid server response.");
        // The server id must be 32 hex digits without hyphens ("N" format) before anything is
        // stored or saved.
        if (!Guid.TryParseExact(info.ServerId, "N", out _)) throw new InvalidDataException("Invalid server ID.");
        settings.ActiveServerId = info.ServerId;
        settings.LanDiscoveryKey = info.LanDiscoveryKey;
        settings.PeerPublicKey = info.PeerPublicKey;
        await SaveAsync(ct);
        return info;
    }

    public async Task<List<GameManifest>> CatalogAsync(CancellationToken ct = default) => await http.GetFromJsonAsync<List<GameManifest>>("api/games", Json.Options, ct) ?? [];

    /// <summary>
    /// With an active server id the match is by id; otherwise it falls back to comparing the stored
    /// URL with ServerUrl, ignoring trailing slashes and case.
    /// </summary>
    public InstalledGame? Installed(string id) => settings.Installed.FirstOrDefault(x => x.Manifest.Id == id && (settings.ActiveServerId.Length > 0 ? x.ServerId == settings.ActiveServerId : SameServer(x.ServerUrl)));
    private bool SameServer(string url) => string.Equals(url.TrimEnd('/'), settings.ServerUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    public static async Task<bool> MatchesAsync(string path, GameFile file, CancellationToken ct)
    {
        SafePath.RejectLinks(path);
        // The cheap length check runs before hashing, so wrong-sized or missing files are rejected
        // without reading them.
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size) return false;
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
        // Case-insensitive comparison lets manifests with uppercase hex hashes match the lowercase
        // digest.
        return string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<VerificationResult> VerifyAsync(GameManifest manifest, string directory, IProgress<TransferProgress>? progress = null, CancellationToken ct = default)
    {
        SafePath.ValidateManifest(manifest);
        var invalid = new List<string>();
        long checkedBytes = 0, validBytes = 0;
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            // checkedBytes counts every file while validBytes counts only matches: files of 100
            // and 50 bytes where the second fails report progress 100 then 150, and validBytes is
            // 100.
            if (await MatchesAsync(SafePath.Inside(directory, file.Path), file, ct)) validBytes += file.Size; else invalid.Add(file.Path);
            checkedBytes += file.Size;
            progress?.Report(new TransferProgress(file.Path, checkedBytes, manifest.TotalSize, 0, "server", 0, null, "verify"));
        }
        return new VerificationResult(invalid, validBytes);
    }

    private async Task ValidatePackageOwnerAsync(string package, string gameId, CancellationToken ct)
    {
        var marker = SafePath.Inside(package, "game.json");
        // A package without game.json is unclaimed, so conversion may proceed.
        if (!File.Exists(marker)) return;
        var portable = JsonSerializer.Deserialize<PortableGame>(await File.ReadAllTextAsync(marker, ct), Json.Options);
        // Source server, game id and storage id (which must equal the folder name) all have to
        // match; a marker that deserializes to null fails the check and throws.
        if (portable?.SourceServerId != settings.ActiveServerId || portable?.Game?.Id != gameId || portable?.StorageId != Path.GetFileName(package)) throw new InvalidDataException("This portable game folder belongs to another installation.");
    }

    private static async Task CopyPackageFilesAsync(GameManifest manifest, string source, string target, CancellationToken ct)
    {
        foreach (var file in manifest.Files)
        {
            var destination = SafePath.Inside(target, file.Path);
            // Files already correct at the destination are skipped, so repeating the copy after an
            // interruption only redoes the rest.
            if (await MatchesAsync(destination, file, ct)) continue;
            var input = SafePath.Inside(source, file.Path);
            if (!await MatchesAsync(input, file, ct)) throw new InvalidDataException("Invalid installed file: " + file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Copies to a unique temp name, re-hashes it and then moves it over the destination;
            // the finally block removes the temp on any failure.
            var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var inputStream = File.OpenRead(input))
                await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true)) await inputStream.CopyToAsync(output, ct);
                if (!await MatchesAsync(temp, file, ct)) throw new InvalidDataException("File changed while copying: " + file.Path);
                await Json.MoveAsync(temp, destination, ct);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    private async Task<string> PromoteLegacyAsync(string source, string package, CancellationToken ct)
    {
        var release = SafePath.Inside(package, "release");
        // An install already sitting in the package's release folder is returned unchanged.
        if (source.Equals(release, StringComparison.OrdinalIgnoreCase)) return release;
        SafePath.RejectLinks(source);
        // The source must lie inside the package's parent folder, and the package must not lie
        // inside the source.
        if (!PortableLayout.Within(source, Path.GetDirectoryName(package)!) || PortableLayout.Within(package, source)) throw new InvalidDataException("Legacy game folder is outside its library.");
        if (Directory.Exists(release)) throw new IOException("The portable game folder already contains another release.");
        // The journal recording the source is written before the move and deleted only after the
        // relocated paths are saved, so an interruption leaves it behind.
        var journal = SafePath.Inside(package, ".sateam-move.json");
        await Json.SaveAsync(journal, new PortableLayout.MoveJournal(source), ct);
        ct.ThrowIfCancellationRequested();
        Directory.Move(source, release);
        PortableLayout.Relocate(settings, source, release);
        // Called without the token, so a cancellation arriving after the move cannot skip saving
        // the relocated paths.
        await SaveAsync();
        File.Delete(journal);
        return release;
    }

    public async Task MakeInstallationPortableAsync(InstalledGame game, CancellationToken ct = default)
    {
        if (game.ServerId != settings.ActiveServerId) throw new InvalidDataException("Select the game's origin server.");
        if (!(await VerifyAsync(game.Manifest, game.Directory, null, ct)).IsValid) throw new InvalidDataException("Verify or repair the game before converting it.");
        var package = PortableLayout.PackageDirectory(game.LibraryRoot, game.ServerId, game.Manifest.Id);
        await ValidatePackageOwnerAsync(package, game.Manifest.Id, ct);
        // The .sateam-installing marker brackets the conversion and is deleted only after the
        // portable metadata is written.
        await Json.SaveAsync(SafePath.Inside(package, ".sateam-installing"), new { ServerId = game.ServerId, game.Manifest.Id }, ct);
        // Installs without a BaseGameId have their whole folder moved into the package; others
        // have their manifest files copied into release.
        if (game.Manifest.BaseGameId is null) game.Directory = await PromoteLegacyAsync(game.Directory, package, ct);
        else await CopyPackageFilesAsync(game.Manifest, game.Directory, SafePath.Inside(package, "release"), ct);
        game.PackageDirectory = package;
        await SavePortableInstallationAsync(package, game.Manifest, ct);
        File.Delete(SafePath.Inside(package, ".sateam-installing"));
        await SaveAsync();
    }

    public static Process Launch(InstalledGame game)
    {
        var exe = game.SelectedExecutable ?? throw new InvalidOperationException("Select an executable first.");
        // Only a relative .exe path joined under the game directory is started, with its own
        // folder as working directory.
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Select an .exe file.");
        var path = SafePath.Inside(game.Directory, exe);
        if (!File.Exists(path)) throw new FileNotFoundException("The executable does not exist.", path);
        var info = new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path)!, UseShellExecute = false };
        return Process.Start(info) ?? throw new IOException("Could not start the game.");
    }

    public void Dispose() => http.Dispose();
    public static string ChooseLibraryRoot(IEnumerable<string> roots, string preferred, long requiredBytes, Func<string, long>? freeSpace = null)
    {
        // Default probe reads the free space of the drive holding the root; tests can pass their
        // own function.
        freeSpace ??= root => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!).AvailableFreeSpace;
        // The preferred root sorts first; OrderBy is stable, so the other roots keep their given
        // order.
        foreach (var root in roots.OrderBy(r => string.Equals(r, preferred, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
        {
            try
            {
                SafePath.RejectLinks(root);
                // Keeps 16 MiB of headroom: requiring 1,000 MiB needs at least 1,016 MiB free.
                if (freeSpace(root) >= requiredBytes + 16L * 1024 * 1024) return Path.GetFullPath(root);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        // Reached when every root lacked space or threw an IO or access error, since those errors
        // skip only that root.
        throw new IOException("No configured library drive has enough free space.");
    }
}

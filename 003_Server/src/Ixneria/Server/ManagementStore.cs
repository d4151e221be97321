/*
 * Keeps the server's record of client devices, policies and remote install jobs in one JSON file,
 * and every public method goes through AccessAsync. That method holds a single-slot semaphore,
 * loads the whole state, runs a callback and saves only when asked, so calls never interleave.
 * Devices register and authenticate by polling with a secret. Administrators read and set policies
 * and queue jobs. Devices then report job progress with the same secret.
 */
using Ixneria.Core;

namespace Ixneria.Server;

public sealed class ManagementStore
{
    ServerConfig config;
    /// <summary>
    /// Count of one, so only one AccessAsync call reads or writes the state file at a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
    public ManagementStore(ServerConfig config) { this.config = config; }
    string StatePath => Path.Combine(config.DataDirectory, "management.json");
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, so device secrets are stored and compared only as
    /// 64-character hashes.
    /// </summary>
    static string Hash(string value) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    async Task<T> AccessAsync<T>(Func<ManagementState, T> action, bool save, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // A missing file or a JSON null gives empty state, so the first call works on a fresh
            // data directory.
            var state = File.Exists(StatePath)
                ? System.Text.Json.JsonSerializer.Deserialize<ManagementState>(await File.ReadAllTextAsync(StatePath, ct), Json.Options) ?? new()
                : new ManagementState();
            // If the callback throws, the save below is skipped and the file stays as it was, but
            // the finally block still releases the gate.
            var result = action(state);
            if (save)
                await Json.SaveAsync(StatePath, state, ct);
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    public Task<DevicePoll> PollAsync(DeviceHeartbeat heartbeat, Viewer viewer, CancellationToken ct) => AccessAsync(state =>
    {
        // The device id must be a 32-digit GUID with no dashes, and the secret must be 48 to 128
        // characters long.
        if (viewer.IsAnonymous || string.IsNullOrEmpty(viewer.Id) || !Guid.TryParseExact(heartbeat.DeviceId, "N", out _) ||
            heartbeat.Secret.Length is < 48 or > 128 || string.IsNullOrWhiteSpace(heartbeat.Name) || heartbeat.Name.Length > 200 ||
            heartbeat.Name.Any(char.IsControl) || heartbeat.WindowsUserName is null || heartbeat.WindowsUserName.Length > 256 ||
            heartbeat.WindowsUserName.Any(char.IsControl) || heartbeat.Roots.Count > 100)
            throw new InvalidDataException("Invalid device registration.");
        var device = state.Devices.FirstOrDefault(d => d.Id == heartbeat.DeviceId);
        // An unknown id registers a new device under whatever secret it first presents. Later
        // polls must present the same secret.
        if (device is null)
        {
            // New registrations stop at 1000 devices, but devices already known keep polling.
            if (state.Devices.Count >= 1000) throw new InvalidDataException("Device limit reached.");
            device = new() { Id = heartbeat.DeviceId, SecretHash = Hash(heartbeat.Secret) };
            state.Devices.Add(device);
        }
        else if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(device.SecretHash), System.Text.Encoding.ASCII.GetBytes(Hash(heartbeat.Secret))))
            throw new InvalidDataException("Device authentication failed.");
        // The secret is blanked before the heartbeat is stored, so only its hash is persisted.
        device.Status = heartbeat with { Secret = "" };
        device.UserId = viewer.Id; device.UserName = viewer.UserName; device.DisplayName = viewer.Name;
        device.LastSeen = DateTimeOffset.UtcNow;
        // The global policy is combined with this device's own policy, and only jobs still queued,
        // running or paused for this device are returned.
        return new DevicePoll(state.Policy.Merge(device.Policy), state.Jobs.Where(j => j.DeviceId == device.Id && j.State is "queued" or "running" or "paused").ToList());
    }, true, ct);

    public Task<List<DeviceView>> DevicesAsync(CancellationToken ct) => AccessAsync(state => state.Devices.Select(d =>
        new DeviceView(d.Id, d.Status.Name, d.LastSeen, d.Status.Roots, d.Status.PreferredRoot, d.Status.Language,
            d.Status.DownloadLimitKiB, d.Status.LanSharingEnabled, d.Policy, d.Status.AllowRemoteInstalls,
            d.Status.AllowRemoteUpdates, d.Status.ConfirmRemoteRequests, d.Status.WindowsUserName, d.UserId, d.UserName, d.DisplayName)).ToList(), false, ct);
    public Task<ClientPolicy> PolicyAsync(CancellationToken ct) => AccessAsync(state => state.Policy, false, ct);
    public Task<ClientPolicy> SetPolicyAsync(string? id, ClientPolicy policy, CancellationToken ct)
    {
        // The download limit must be from 0 to 104857600 KiB, and a null field is allowed through.
        if (policy.Language is not null and not ("cs" or "en") || policy.DownloadLimitKiB is < 0 or > 100 * 1024 * 1024 ||
            policy.RemoteInstallMode is not null and not ("ask" or "deny"))
            throw new InvalidDataException("Invalid client policy.");
        // Null means inherit the global roots, so an empty list is rejected rather than read as no
        // roots.
        if (policy.LibraryRoots is { Count: 0 } or { Count: > 100 })
            throw new InvalidDataException("Provide at least one library root, or null to inherit.");
        if (policy.LibraryRoots is not null) foreach (var root in policy.LibraryRoots)
                if (!Path.IsPathFullyQualified(root)) throw new InvalidDataException("Library roots must be absolute paths.");
        if (policy.ServerUrl is not null || policy.AccessKey is not null)
            throw new InvalidDataException("Server connections and credentials are managed locally by each client.");
        // Validation above runs before taking the gate. A null id replaces the global policy, and
        // any other id replaces that device's policy.
        return AccessAsync(state =>
        {
            if (id is null) state.Policy = policy;
            else (state.Devices.FirstOrDefault(d => d.Id == id) ?? throw new InvalidDataException("Unknown device.")).Policy = policy;
            return policy;
        }, true, ct);
    }

    public Task<List<RemoteInstallJob>> JobsAsync(CancellationToken ct) => AccessAsync(state =>
        state.Jobs.OrderByDescending(j => j.CreatedAt).Take(200).ToList(), false, ct);
    public Task<List<RemoteInstallJob>> QueueAsync(QueueInstall request, CancellationToken ct) => AccessAsync(state =>
    {
        // Force is always rejected, so a request can never bypass the client's own permission
        // settings.
        if (request.Force || request.Kind is not ("install" or "update"))
            throw new InvalidDataException("Choose install or update. Local client permissions cannot be overridden.");
        // The value "all" targets every registered device. For example, three devices produce
        // three jobs, one for each device.
        var devices = state.Devices.Where(d => request.DeviceId == "all" || d.Id == request.DeviceId).ToList();
        if (devices.Count == 0) throw new InvalidDataException("No matching devices.");
        var jobs = devices.Select(d => new RemoteInstallJob { DeviceId = d.Id, GameId = request.GameId, Kind = request.Kind }).ToList();
        state.Jobs.AddRange(jobs);
        // Active jobs are all kept. Finished jobs are cut to the last 1000 in list order, which is
        // insertion order and not CreatedAt.
        state.Jobs = [.. state.Jobs.Where(j => j.State is "queued" or "running" or "paused"), .. state.Jobs.Where(j => j.State is not ("queued" or "running" or "paused")).TakeLast(1000)];
        return jobs;
    }, true, ct);
    public Task<bool> ReportAsync(string deviceId, string jobId, string secret, JobUpdate update, CancellationToken ct) => AccessAsync(state =>
    {
        // Reports authenticate with the same secret hash check as polling.
        var device = state.Devices.FirstOrDefault(d => d.Id == deviceId) ?? throw new InvalidDataException("Unknown device.");
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(device.SecretHash), System.Text.Encoding.ASCII.GetBytes(Hash(secret))))
            throw new InvalidDataException("Device authentication failed.");
        var job = state.Jobs.FirstOrDefault(j => j.Id == jobId && j.DeviceId == deviceId) ?? throw new InvalidDataException("Unknown job.");
        // Only active jobs accept updates, so a job that is complete, failed or declined can't be
        // reopened.
        if (update.State is not ("running" or "paused" or "complete" or "failed" or "declined") || update.Message.Length > 2000 ||
            job.State is not ("queued" or "running" or "paused")) throw new InvalidDataException("Invalid job state.");
        job.State = update.State; job.Message = update.Message; return true;
    }, true, ct);
    public sealed class ManagementState { public ClientPolicy Policy { get; set; } = new(); public List<DeviceRecord> Devices { get; set; } = []; public List<RemoteInstallJob> Jobs { get; set; } = []; }
    public sealed class DeviceRecord
    {
        public string Id { get; set; } = "";
        public string SecretHash { get; set; } = "";
        /// <summary>
        /// Placeholder status for a device that has been deserialized but has no heartbeat yet.
        /// </summary>
        public DeviceHeartbeat Status { get; set; } = new("", "", "", [], "", "cs", 0, false, true, true, false, "");
        public ClientPolicy Policy { get; set; } = new();
        public DateTimeOffset LastSeen { get; set; }
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }
}

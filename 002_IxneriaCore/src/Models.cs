/*
 * Defines the records exchanged about managed computers: the state a computer reports, a queued
 * remote job, and a listing view that adds last-seen time, policy and owner fields.
 */
namespace Ixneria.Core;

public sealed record DeviceHeartbeat(
    string DeviceId,
    string Secret,
    string Name,
    List<DiskStatus> Roots,
    string PreferredRoot,
    string Language,
    int DownloadLimitKiB,
    bool LanSharingEnabled,
    bool AllowRemoteInstalls = true,
    bool AllowRemoteUpdates = true,
    bool ConfirmRemoteRequests = false,
    string WindowsUserName = "");

public sealed record RemoteInstallJob
{
    /// <summary>
    /// Unless one is supplied, each new job gets a 32-hex-digit id without hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string DeviceId { get; init; } = "";
    public string GameId { get; init; } = "";
    public string Kind { get; init; } = "install";
    public bool Force { get; init; }
    /// <summary>
    /// State and Message are the only settable properties, so a job's progress can change after
    /// creation while its target and kind stay fixed.
    /// </summary>
    public string State { get; set; } = "queued";
    public string Message { get; set; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record DeviceView(
    string Id,
    string Name,
    DateTimeOffset LastSeen,
    List<DiskStatus> Roots,
    string PreferredRoot,
    string Language,
    int DownloadLimitKiB,
    bool LanSharingEnabled,
    ClientPolicy Policy,
    bool AllowRemoteInstalls = true,
    bool AllowRemoteUpdates = true,
    bool ConfirmRemoteRequests = false,
    string WindowsUserName = "",
    string UserId = "",
    string UserName = "",
    string DisplayName = "")
{
    public string MachineName => Name;
}

/*
 * Defines the data records a client and a source exchange: who the source and user are, how far a
 * transfer has got, administrator policy and free disk space. TransferProgress works out Percent
 * from completed and total bytes; with 50 of 200 bytes done it gives 25, and a total of zero or
 * less gives 100. ClientPolicy.Merge layers a more specific policy over a general one.
 */
using System.Text.Json.Serialization;

namespace Ixneria.Core;

/// <summary>Identifies a Ixneria source independently from its addresses or LAN discovery group.</summary>
public sealed record ServerInfo(string ServerId, string Name, string LanDiscoveryKey="", string PeerPublicKey="", string UserId="", bool IsAdmin=false, bool IsAnonymous=false);
/// <summary>Describes an application-level transfer, including how much data crossed the network.</summary>
public sealed record TransferProgress(string File, long CompletedBytes, long TotalBytes, long NetworkBytes, string Source="server", double BytesPerSecond=0, double? SecondsRemaining=null, string Phase="download"){public double Percent=>TotalBytes>0?Math.Clamp(100.0*CompletedBytes/TotalBytes,0,100):100;}
/// <summary>Optional client settings downloaded by a managed client. Missing and null-valued locked fields leave local choices unchanged.</summary>
public sealed record ClientPolicy
{
    /// <summary>Allows or disables department-local discovery.</summary>
    public bool? LanSharingEnabled { get; init; }
    /// <summary>Bounds Ixneria transfer reads; it does not shape unrelated traffic.</summary>
    public int? DownloadLimitKiB { get; init; }
    /// <summary>Default interface language for a newly installed client.</summary>
    public string? Language { get; init; }
    /// <summary>Approved library roots presented to the user.</summary>
    public List<string>? LibraryRoots { get; init; }
    /// <summary>Preferred default root when several roots are available.</summary>
    public string? PreferredRoot { get; init; }
    /// <summary>Locked remote-install policy.</summary>
    public string? RemoteInstallMode { get; init; }
    /// <summary>
    /// Unlike AccessKey, this is written to JSON even when null.
    /// </summary>
    public string? ServerUrl { get; init; }
    /// <summary>
    /// Omitted from serialized JSON while null, so it appears only when a key is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? AccessKey { get; init; }

    /// <summary>
    /// A value in specific wins unless it is null; an empty LibraryRoots list still wins, and the
    /// list instance is reused rather than copied. With general Language "en" and limit 512 and
    /// specific Language "fr" and no limit, the result has "fr" and 512. ServerUrl and AccessKey
    /// stay null in the result.
    /// </summary>
    public ClientPolicy Merge(ClientPolicy specific) => new()
    {
        LanSharingEnabled=specific.LanSharingEnabled ?? LanSharingEnabled,
        DownloadLimitKiB=specific.DownloadLimitKiB ?? DownloadLimitKiB,
        Language=specific.Language ?? Language,
        LibraryRoots=specific.LibraryRoots ?? LibraryRoots,
        PreferredRoot=specific.PreferredRoot ?? PreferredRoot,
        RemoteInstallMode=specific.RemoteInstallMode ?? RemoteInstallMode
    };
}
/// <summary>Free space on a volume under one of the source's approved library roots.</summary>
public sealed record DiskStatus(string Path, long FreeBytes);

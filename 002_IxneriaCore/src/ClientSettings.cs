/*
 * Defines the data the client saves as JSON. ClientSettings is the root: it holds app-wide values
 * plus lists of server profiles, library folders, installed games and paused downloads. Each
 * ServerProfile can carry a ServerPreferences record that repeats many of those fields for one
 * server. Access keys are marked JsonIgnore on both the root and each profile, so they are never
 * written to the JSON. Device identity is generated whenever a ClientSettings is built.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixneria.Core;

public sealed record PortableGame
{
    public int SchemaVersion { get; init; }
    public string StorageId { get; init; }
    public GameManifest Game { get; init; }
    public string SourceServerId { get; init; }
    public bool InstalledSnapshot { get; init; }
    /// <summary>
    /// Sets only the three positional values, so SourceServerId and InstalledSnapshot stay null and
    /// false unless an object initializer or with expression sets them.
    /// </summary>
    public PortableGame(int SchemaVersion, string StorageId, GameManifest Game)
    {
        this.SchemaVersion = SchemaVersion;
        this.StorageId = StorageId;
        this.Game = Game;
    }

    /// <summary>
    /// Returns the same three values as the constructor, so deconstruction leaves out
    /// SourceServerId and InstalledSnapshot.
    /// </summary>
    public void Deconstruct(out int SchemaVersion, out string StorageId, out GameManifest Game)
    {
        SchemaVersion = this.SchemaVersion;
        StorageId = this.StorageId;
        Game = this.Game;
    }
}

public sealed record LibraryPackage
{
    public string Id { get; init; }
    public string StorageId { get; init; }
    public string Directory { get; init; }
    public LibraryPackage(string Id, string StorageId, string Directory)
    {
        this.Id = Id;
        this.StorageId = StorageId;
        this.Directory = Directory;
    }

    public void Deconstruct(out string Id, out string StorageId, out string Directory)
    {
        Id = this.Id;
        StorageId = this.StorageId;
        Directory = this.Directory;
    }
}

public sealed record LibraryScanResult
{
    public int Imported { get; init; }
    public List<string> Errors { get; init; }
    /// <summary>
    /// Stores the given list itself, not a copy, so later changes the caller makes to that list
    /// show up in this result.
    /// </summary>
    public LibraryScanResult(int Imported, List<string> Errors)
    {
        this.Imported = Imported;
        this.Errors = Errors;
    }

    public void Deconstruct(out int Imported, out List<string> Errors)
    {
        Imported = this.Imported;
        Errors = this.Errors;
    }
}

public sealed class ClientSettings
{
    public int DownloadLimitKiB { get; set; }
    public bool LanSharingEnabled { get; set; }
    public bool ConfirmRemoteRequests { get; set; }
    public string DataDirectory { get; set; } = "";
    public string ActiveProfileId { get; set; } = "";
    public string ActiveServerId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string LanDiscoveryKey { get; set; } = "";
    public string PeerPublicKey { get; set; } = "";
    public string ServerUrl { get; set; } = "https://games-library.example/library";
    /// <summary>
    /// Ignored by JSON, so a loaded instance keeps the empty initializer value.
    /// </summary>
    [JsonIgnore]
    public string AccessKey { get; set; } = "";
    public string Language { get; set; } = "cs";
    public int PeerPort { get; set; } = 5081;
    public List<ServerProfile> Servers { get; set; } = new List<ServerProfile>();
    public string PreferredRoot { get; set; } = "";
    
    /// <summary>
    /// Each new instance gets a GUID in N format (32 hex digits, no hyphens). When JSON is loaded,
    /// a stored value replaces it, but a file without this field gets a different one on every read
    /// until it is saved.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Made from 32 cryptographically random bytes, giving 64 lowercase hex characters. Like
    /// DeviceId, a stored value replaces it on load.
    /// </summary>
    public string DeviceSecret { get; set; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
    
    public bool AllowRemoteInstalls { get; set; } = true;
    public bool AllowRemoteUpdates { get; set; } = true;
    public List<string> CompletedRemoteJobs { get; set; } = new List<string>();
    public List<string> LibraryRoots { get; set; } = new List<string>();
    public List<InstalledGame> Installed { get; set; } = new List<InstalledGame>();
    public List<PendingDownload> Downloads { get; set; } = new List<PendingDownload>();
}

public sealed class PendingDownload
{
    public long CompletedBytes { get; set; }
    public string PackageDirectory { get; set; } = "";
    /// <summary>
    /// Has no initializer, unlike the other strings here, so it is null until assigned.
    /// </summary>
    public string RemoteJobId { get; set; }
    public string ServerId { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public GameManifest Manifest { get; set; } = new GameManifest();
    public string LibraryRoot { get; set; } = "";
    public string Directory { get; set; } = "";
    /// <summary>
    /// New entries start as the string "paused"; this class defines no other states.
    /// </summary>
    public string State { get; set; } = "paused";
}

public sealed class InstalledGame
{
    public string ServerId { get; set; } = "";
    public string ServerUrl { get; set; } = "";
    public GameManifest Manifest { get; set; } = new GameManifest();
    public string PackageDirectory { get; set; } = "";
    public string Directory { get; set; } = "";
    public string? SelectedExecutable { get; set; }
    public string LibraryRoot { get; set; } = "";
}

public sealed record ServerProfile
{
    public string Name { get; init; }
    public string Url { get; init; }
    [JsonIgnore]
    public string AccessKey { get; init; }
    public string ServerId { get; init; }
    public bool Enabled { get; init; }
    public string Id { get; init; }
    public ServerPreferences Preferences { get; init; }
    /// <summary>
    /// Every parameter after Url is optional. A profile built from a name and URL alone is enabled,
    /// has an empty key, ServerId and Id, and has null Preferences.
    /// </summary>
    public ServerProfile(string Name, string Url, string AccessKey = "", string ServerId = "", bool Enabled = true, string Id = "", ServerPreferences Preferences = null)
    {
        this.Name = Name;
        this.Url = Url;
        this.AccessKey = AccessKey;
        this.ServerId = ServerId;
        this.Enabled = Enabled;
        this.Id = Id;
        this.Preferences = Preferences;
    }

    public void Deconstruct(out string Name, out string Url, out string AccessKey, out string ServerId, out bool Enabled, out string Id, out ServerPreferences Preferences)
    {
        Name = this.Name;
        Url = this.Url;
        AccessKey = this.AccessKey;
        ServerId = this.ServerId;
        Enabled = this.Enabled;
        Id = this.Id;
        Preferences = this.Preferences;
    }
}

/// <summary>
/// Per-server counterpart of the matching ClientSettings fields. Unlike ClientSettings it generates
/// no DeviceId or DeviceSecret, so both start empty.
/// </summary>
public sealed record ServerPreferences
{
    public string DeviceId { get; init; } = "";
    public string DeviceSecret { get; init; } = "";
    public string UserName { get; init; } = "";
    public bool LanSharingEnabled { get; init; }
    public string LanDiscoveryKey { get; init; } = "";
    public string PeerPublicKey { get; init; } = "";
    public int DownloadLimitKiB { get; init; }
    /// <summary>
    /// Remote installs and updates default to allowed, as in ClientSettings. ConfirmRemoteRequests
    /// and LanSharingEnabled default to false.
    /// </summary>
    public bool AllowRemoteInstalls { get; init; } = true;
    public bool AllowRemoteUpdates { get; init; } = true;
    public bool ConfirmRemoteRequests { get; init; }
    public List<string> LibraryRoots { get; init; } = new List<string>();
    public string PreferredRoot { get; init; } = "";
    /// <summary>
    /// A with expression copies references, so a copy of an existing record shares its Policy and
    /// LibraryRoots objects with the source.
    /// </summary>
    public ClientPolicy Policy { get; init; } = new ClientPolicy();
}

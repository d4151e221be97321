/*
 * Describes one published game or add-on package: its identity, access, version, launchers and
 * file list. The two size totals are not stored; they are summed from Files on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixneria.Core;

public sealed record GameManifest
{
    public string? StorageId { get; init; }
    public PackageAccess Access { get; init; } = new();

    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string CoverUrl { get; init; } = "";
    public string Version { get; init; } = "";
    public DateTimeOffset PublishedAt { get; init; }

    public string? BaseGameId { get; init; }
    public string InstallSubdirectory { get; init; } = "";

    public List<string> Executables { get; init; } = [];
    public List<GameFile> Files { get; init; } = [];

    /// <summary>
    /// Recomputed on each read, so it is zero for an empty Files list and follows any later change
    /// to that list.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);
    public long DownloadSize => Files.Sum(f => f.TransferSize);
}

/*
 * Carries everything needed to publish a package: the target library root, the source folder to
 * read files from, and the metadata and access to record.
 */
using System.Collections.Generic;

namespace Ixneria.Core;

/// <summary>
/// Strings default to empty and lists to empty, so unset fields are never null; only BaseGameId
/// stays null for a game that is not an add-on.
/// </summary>
public sealed record PublishRequest
{
    public string LibraryRoot { get; init; } = "";
    public PackageAccess Access { get; init; } = new();
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string CoverUrl { get; init; } = "";
    public string SourceDirectory { get; init; } = "";
    public string? BaseGameId { get; init; }
    public string InstallSubdirectory { get; init; } = "";
    public List<string> Executables { get; init; } = [];
}

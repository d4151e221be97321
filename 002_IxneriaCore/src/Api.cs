/*
 * Immutable record types carry the data exchanged between devices, administrators and the service:
 * poll responses, install requests, job progress, package access settings, and sign-in,
 * registration and user-listing payloads.
 */
using System.Collections.Generic;

namespace Ixneria.Core;

public sealed record DevicePoll(ClientPolicy Policy, List<RemoteInstallJob> Jobs);

/// <summary>
/// When a caller omits them, Force is false and Kind is "install".
/// </summary>
public sealed record QueueInstall(string DeviceId, string GameId, bool Force = false, string Kind = "install");

public sealed record JobUpdate(string State, string Message);

public sealed record PackageAccess
{
    /// <summary>
    /// Unless set in an initializer, Visibility is "authenticated" and AllowedUserIds is an empty
    /// list.
    /// </summary>
    public string Visibility { get; init; } = "authenticated";
    public List<string> AllowedUserIds { get; init; } = [];
}

public sealed record LoginRequest(string UserName, string Password);

public sealed record RegisterRequest(string UserName, string Password, string DisplayName = "");

public sealed record LoginResult(string Token, string UserName, bool IsAdmin);

public sealed record UserView(string Id, string UserName, string DisplayName, bool IsAdmin, bool Enabled);

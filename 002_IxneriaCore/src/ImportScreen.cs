/*
 * Holds a folder to import and a candidate pairing a folder with a name and game id.
 */
namespace Ixneria.Core;

public sealed record ImportGame(string Directory);

public sealed record ImportCandidate(string Name, string Directory, string GameId);

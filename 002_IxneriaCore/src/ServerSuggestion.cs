/*
 * A server offered to the user on first run: a display name and its address.
 */
namespace Ixneria.Core;

public sealed record ServerSuggestion(string Name, string Url);

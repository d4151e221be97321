/*
 * Live state of one server profile: its scoped settings, its client (null until the hub assigns
 * it), its policy, and its catalog, name, error and connection flag.
 */
namespace Ixneria.Core;

public sealed class LibrarySession
{
	public LibrarySession(string id, ClientSettings settings)
	{ Id = id; Settings = settings; }
	public string Id { get; }
	public ClientSettings Settings { get; }
	public LibraryClient Client { get; internal set; } = null!;
	public ClientPolicy Policy { get; set; } = new();
	public List<GameManifest> Catalog { get; set; } = new();
	public string ServerName { get; set; } = "";
	public string Error { get; set; } = "";
	public bool Connected { get; set; }
}

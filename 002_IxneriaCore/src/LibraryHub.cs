/*
 * Manages one session per server profile, all held in a single shared settings object, and writes
 * everything back through one save path. The constructor normalizes the profiles and builds the
 * sessions. Configure and the login methods add a session or re-point an existing one.
 * RefreshAsync fills catalogs and falls back to local games when a server is offline. SaveAsync
 * folds a session's settings into its profile and into the top-level fields, then writes the file;
 * one lock makes concurrent saves take turns.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixneria.Core;

public sealed class LibraryHub : IDisposable
{
	/// <summary>
	/// The serialized settings object; its server, install, download and job lists are the same
	/// instances that every session's settings use.
	/// </summary>
	private readonly ClientSettings master;
	private readonly string path;
	private readonly SemaphoreSlim saveLock = new(1);
	public List<LibrarySession> Sessions { get; } = new();

	public LibraryHub(ClientSettings settings, string settingsPath)
	{
		master = settings;
		path = settingsPath;
		// Makes sure a profile exists for the top-level URL; it is added with an empty Id, so the
		// loop below assigns it one.
		if (!master.Servers.Any(p => SameUrl(p.Url, master.ServerUrl)))
			master.Servers.Add(new(master.ServerUrl, master.ServerUrl, master.AccessKey, master.ActiveServerId, true, "", null));
		for (int i = 0; i < master.Servers.Count; i++)
		{
			var p = master.Servers[i];
			// An empty Id, or one already held by an earlier profile, gets a fresh GUID, so the
			// first holder keeps it; Profile() depends on Ids being unique.
			if (string.IsNullOrEmpty(p.Id) || master.Servers.Take(i).Any(other => other.Id == p.Id)) p = master.Servers[i] = p with { Id = Guid.NewGuid().ToString("N") };
			// Saved preferences win; without them the profile matching the top-level URL inherits
			// the top-level user and keys. Other profiles get an empty user name and keys, a
			// 32-character device id (the first half of the 64-character HMAC hex) and a
			// 64-character secret, both derived from their Id. Library roots are copied, and the
			// other lists are shared.
			var scoped = new ClientSettings { DataDirectory = master.DataDirectory, Servers = master.Servers, ServerUrl = p.Url, AccessKey = p.AccessKey, ActiveServerId = p.ServerId, UserName = p.Preferences?.UserName ?? (SameUrl(p.Url, master.ServerUrl) ? master.UserName : ""), Language = master.Language, DeviceId = p.Preferences?.DeviceId is { Length: > 0 } d ? d : SameUrl(p.Url, master.ServerUrl) ? master.DeviceId : Identity(p.Id)[..32], DeviceSecret = p.Preferences?.DeviceSecret is { Length: > 0 } sec ? sec : SameUrl(p.Url, master.ServerUrl) ? master.DeviceSecret : Identity(p.Id + ":secret"), PeerPort = master.PeerPort, LibraryRoots = p.Preferences?.LibraryRoots.ToList() ?? master.LibraryRoots.ToList(), PreferredRoot = p.Preferences?.PreferredRoot ?? master.PreferredRoot, LanSharingEnabled = p.Preferences?.LanSharingEnabled ?? master.LanSharingEnabled, DownloadLimitKiB = p.Preferences?.DownloadLimitKiB ?? master.DownloadLimitKiB, AllowRemoteInstalls = p.Preferences?.AllowRemoteInstalls ?? master.AllowRemoteInstalls, AllowRemoteUpdates = p.Preferences?.AllowRemoteUpdates ?? master.AllowRemoteUpdates, ConfirmRemoteRequests = p.Preferences?.ConfirmRemoteRequests ?? master.ConfirmRemoteRequests, LanDiscoveryKey = p.Preferences?.LanDiscoveryKey ?? (SameUrl(p.Url, master.ServerUrl) ? master.LanDiscoveryKey : ""), PeerPublicKey = p.Preferences?.PeerPublicKey ?? (SameUrl(p.Url, master.ServerUrl) ? master.PeerPublicKey : ""), Installed = master.Installed, Downloads = master.Downloads, CompletedRemoteJobs = master.CompletedRemoteJobs };
			// Writing the resolved values back into the profile keeps derived identities stable
			// once a later save writes the file; nothing is saved here.
			Sessions.Add(Create(p.Id, scoped, p.Preferences?.Policy ?? new())); master.Servers[i] = p with { Preferences = new() { DeviceId = scoped.DeviceId, DeviceSecret = scoped.DeviceSecret, UserName = scoped.UserName, LanSharingEnabled = scoped.LanSharingEnabled, LanDiscoveryKey = scoped.LanDiscoveryKey, PeerPublicKey = scoped.PeerPublicKey, DownloadLimitKiB = scoped.DownloadLimitKiB, AllowRemoteInstalls = scoped.AllowRemoteInstalls, AllowRemoteUpdates = scoped.AllowRemoteUpdates, ConfirmRemoteRequests = scoped.ConfirmRemoteRequests, LibraryRoots = scoped.LibraryRoots.ToList(), PreferredRoot = scoped.PreferredRoot, Policy = p.Preferences?.Policy ?? new() } };
		}
	}
	private LibrarySession Create(string id, ClientSettings scoped, ClientPolicy policy)
	{
		LibrarySession s = new(id, scoped) { Policy = policy };
		// The callback captures s, so a save requested by this client persists this session.
		s.Client = new LibraryClient(scoped, path, ct => SaveAsync(s, ct));
		return s;
	}
	/// <summary>
	/// Single throws if no profile, or more than one, has the session's Id.
	/// </summary>
	public ServerProfile Profile(LibrarySession session) => master.Servers.Single(p => p.Id == session.Id);
	/// <summary>
	/// Falls back from the selected profile to the one matching the top-level URL, then to the
	/// first; the constructor always creates at least one session.
	/// </summary>
	public LibrarySession DefaultSession => Sessions.FirstOrDefault(s => s.Id == master.ActiveProfileId) ?? Sessions.FirstOrDefault(s => SameUrl(s.Settings.ServerUrl, master.ServerUrl)) ?? Sessions[0];
	public void Select(LibrarySession session) => master.ActiveProfileId = session.Id;
	public IEnumerable<LibrarySession> EnabledSessions => Sessions.Where(s => Profile(s).Enabled);
	/// <summary>
	/// Connected sessions sort first, and DistinctBy keeps the first per server id (or per URL
	/// while the id is empty), so two profiles for one server list its games once, from the online
	/// one.
	/// </summary>
	public IEnumerable<(LibrarySession Session, GameManifest Game)> Catalog => EnabledSessions.OrderByDescending(s => s.Connected).DistinctBy(s => s.Settings.ActiveServerId.Length > 0 ? s.Settings.ActiveServerId : s.Settings.ServerUrl).SelectMany(s => s.Catalog.Select(g => (s, g)));
	public LibrarySession Configure(string id, string name, string url, string token)
	{
		// Built and disposed before any state changes, so if constructing a client with these
		// values throws, nothing is altered.
		using var test = new LibraryClient(new() { ServerUrl = url, AccessKey = token }, path, null!);
		// Matching by Id and then by URL makes a login to a known server update its profile
		// instead of adding another.
		var session = Sessions.FirstOrDefault(s => s.Id == id) ?? Sessions.FirstOrDefault(s => SameUrl(s.Settings.ServerUrl, url));
		if (session == null)
		{
			// The JSON round trip copies master's values; the lines after point the shared lists
			// back at master's instances and clear the server-specific fields.
			var scoped = JsonSerializer.Deserialize<ClientSettings>(JsonSerializer.Serialize(master, Json.Options), Json.Options)!;
			scoped.Servers = master.Servers;
			scoped.Installed = master.Installed;
			scoped.Downloads = master.Downloads;
			scoped.CompletedRemoteJobs = master.CompletedRemoteJobs;
			scoped.ServerUrl = url;
			scoped.AccessKey = token;
			scoped.ActiveServerId = "";
			scoped.LanDiscoveryKey = "";
			scoped.PeerPublicKey = "";
			scoped.UserName = "";
			ServerProfile profile = new(name, url, token, "", true, Guid.NewGuid().ToString("N"), null);
			scoped.DeviceId = Identity(profile.Id)[..32];
			scoped.DeviceSecret = Identity(profile.Id + ":secret");
			master.Servers.Add(profile);
			session = Create(profile.Id, scoped, new()); Sessions.Add(session);
		}
		else
		{
			var profile = Profile(session);
			master.Servers[master.Servers.IndexOf(profile)] = profile with { Name = name, Url = url, AccessKey = token, Enabled = true };
			// A new URL invalidates the cached catalog, server id and LAN keys, which belonged to
			// the old server.
			if (!SameUrl(session.Settings.ServerUrl, url)) { session.Catalog = new(); session.Settings.ActiveServerId = ""; session.Settings.LanDiscoveryKey = ""; session.Settings.PeerPublicKey = ""; }
			session.Settings.ServerUrl = url;
			session.Settings.AccessKey = token;
			// Rebuilt so the client uses the new URL and key; Configure itself does not save.
			RecreateClient(session);
		}
		return session;
	}
	public void RecreateClient(LibrarySession session)
	{
		session.Client.Dispose();
		session.Client = new LibraryClient(session.Settings, path, ct => SaveAsync(session, ct));
	}
	public async Task<LibrarySession> LoginAsync(string id, string name, string url, string userName, string password, CancellationToken ct)
	{
		using LibraryClient candidate = new(new() { ServerUrl = url }, path, _ => Task.CompletedTask);
		LoginResult result = await candidate.LoginAsync(userName, password, ct);
		return await AcceptLoginAsync(id, name, url, result, ct);
	}
	public async Task<LibrarySession> AcceptLoginAsync(string id, string name, string url, LoginResult result, CancellationToken ct)
	{
		// Checked before Configure, so a call cancelled by now changes nothing.
		ct.ThrowIfCancellationRequested();
		var session = Configure(id, name, url, result.Token);
		session.Settings.UserName = result.UserName;
		await SaveAsync(session, ct);
		return session;
	}
	public async Task SetEnabledAsync(LibrarySession session, bool enabled, CancellationToken ct = default)
	{
		ServerProfile profile = Profile(session);
		master.Servers[master.Servers.IndexOf(profile)] = profile with { Enabled = enabled };
		// The catalog is kept, but a disabled session drops out of EnabledSessions and Catalog.
		if (!enabled) { session.Connected = false; session.Client.LanSource = null; }
		await SaveAsync(session, ct);
	}
	public async Task RefreshAsync(LibrarySession session, CancellationToken ct)
	{
		try
		{
			using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// The 12-second limit covers the connect and the catalog fetch; the save below uses
			// only the caller's token.
			timeout.CancelAfter(TimeSpan.FromSeconds(12));
			ServerInfo info = await session.Client.ConnectAsync(timeout.Token);
			session.ServerName = info.Name;
			session.Catalog = await session.Client.CatalogAsync(timeout.Token);
			session.Connected = true;
			session.Error = "";
			await SaveAsync(session, ct);
		}
		catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException && !ct.IsCancellationRequested)
		{
			// Only network, I/O and timeout errors reach here, and only while the caller has not
			// cancelled; caller cancellation and other exceptions propagate.
			session.Connected = false;
			session.Error = error.Message;
			bool unauthorized = error is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden };
			// Rejected credentials clear the catalog. Otherwise it falls back to games installed
			// or downloading for this server id, installed entries first and one per game id:
			// installed A plus downloads A and B gives A (the installed manifest) and B.
			session.Catalog = unauthorized ? new()
			: session.Settings.Installed.Where(g => g.ServerId == session.Settings.ActiveServerId).Select(g => g.Manifest).Concat(session.Settings.Downloads.Where(d => d.ServerId == session.Settings.ActiveServerId).Select(d => d.Manifest)).DistinctBy(g => g.Id).ToList();
		}
	}
	/// <summary>
	/// Runs all refreshes at once; their saves take turns on saveLock.
	/// </summary>
	public Task RefreshAllAsync(CancellationToken ct = default) => Task.WhenAll(EnabledSessions.Select(s => RefreshAsync(s, ct)));
	public async Task SaveAsync(LibrarySession session, CancellationToken ct = default)
	{
		// If cancelled while waiting, WaitAsync throws before the try, so a lock that was never
		// taken is not released.
		await saveLock.WaitAsync(ct);
		try
		{
			ClientSettings scoped = session.Settings;
			ServerProfile profile = Profile(session); master.Servers[master.Servers.IndexOf(profile)] = profile with { Url = scoped.ServerUrl, AccessKey = scoped.AccessKey, ServerId = scoped.ActiveServerId, Preferences = new() { DeviceId = scoped.DeviceId, DeviceSecret = scoped.DeviceSecret, UserName = scoped.UserName, LanSharingEnabled = scoped.LanSharingEnabled, LanDiscoveryKey = scoped.LanDiscoveryKey, PeerPublicKey = scoped.PeerPublicKey, DownloadLimitKiB = scoped.DownloadLimitKiB, AllowRemoteInstalls = scoped.AllowRemoteInstalls, AllowRemoteUpdates = scoped.AllowRemoteUpdates, ConfirmRemoteRequests = scoped.ConfirmRemoteRequests, LibraryRoots = scoped.LibraryRoots.ToList(), PreferredRoot = scoped.PreferredRoot, Policy = session.Policy } };
			// The top-level fields mirror whichever session saved last, and the constructor and
			// DefaultSession later match URLs against them.
			master.ServerUrl = scoped.ServerUrl;
			master.AccessKey = scoped.AccessKey;
			master.ActiveServerId = scoped.ActiveServerId;
			master.UserName = scoped.UserName;
			master.Language = scoped.Language;
			master.LibraryRoots = scoped.LibraryRoots.ToList();
			master.PreferredRoot = scoped.PreferredRoot;
			master.LanSharingEnabled = scoped.LanSharingEnabled;
			master.DownloadLimitKiB = scoped.DownloadLimitKiB;
			master.AllowRemoteInstalls = scoped.AllowRemoteInstalls;
			master.AllowRemoteUpdates = scoped.AllowRemoteUpdates;
			master.ConfirmRemoteRequests = scoped.ConfirmRemoteRequests;
			await Json.SaveAsync(path, master, ct);
		}
		finally
		{
			saveLock.Release();
		}
	}
	private static bool SameUrl(string a, string b) => a.TrimEnd('/').Equals(b.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// HMAC-SHA256 keyed with the top-level device secret, returned as 64 lowercase hex characters;
	/// the same secret and id always give the same value.
	/// </summary>
	private string Identity(string id) => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(master.DeviceSecret), Encoding.UTF8.GetBytes("spara-profile:" + id)));
	public void Dispose() { foreach (var session in Sessions) session.Client.Dispose(); saveLock.Dispose(); }
}

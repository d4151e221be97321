/*
 * Stores accounts, sessions and the anonymous-access switch in one JSON file, and answers sign-in,
 * session and permission checks from it. Every public operation goes through AccessAsync, which
 * takes a one-slot semaphore, reads the whole state from disk, runs a callback on it and writes it
 * back if asked. Each sign-in creates a random token, returns it in plain form and keeps only its
 * SHA-256 hash, the account's stamp and a 14-day expiry. AuthenticateAsync later maps a token back
 * to a Viewer, and CanRead uses that Viewer to decide per game what is visible.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ixneria.Core;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace Ixneria.Server;

public sealed record Viewer(string Id, string Name, bool IsAdmin, bool IsAnonymous = false, string UserName = "")
{
	/// <summary>
	/// Has an empty Id, but CanRead checks IsAnonymous before it looks at allow-lists.
	/// </summary>
	public static Viewer Anonymous { get; } = new Viewer("", "Anonymous", false, true);
}

public sealed class AccessStore
{
	public sealed class Account
	{
		public string Id { get; set; } = Guid.NewGuid().ToString("N");
		public string UserName { get; set; } = "";
		public string? GoogleSubject { get; set; }
		public string DisplayName { get; set; } = "";
		public string PasswordHash { get; set; } = "";
		public bool IsAdmin { get; set; }
		/// <summary>
		/// Copied into each new session. Changing it makes AuthenticateAsync reject every session
		/// that holds the old value.
		/// </summary>
		public string Stamp { get; set; } = Guid.NewGuid().ToString("N");
		public bool Enabled { get; set; } = true;
		public UserView View() => new(Id, UserName, DisplayName, IsAdmin, Enabled);
	}

	public sealed class Session
	{
		public string Hash { get; set; } = "";
		public string UserId { get; set; } = "";
		public string Stamp { get; set; } = "";
		public DateTimeOffset ExpiresAt { get; set; }
	}

	public sealed class AccessState
	{
		public bool AdminInitialized { get; set; }
		public bool AllowAnonymousAccess { get; set; }
		public List<Account> Users { get; set; } = [];
		public List<Session> Sessions { get; set; } = [];
	}

	private readonly ServerConfig config;
	private readonly string path;
	/// <summary>
	/// Used when a login names an unknown user, so that case still runs a full hash verification
	/// instead of returning early.
	/// </summary>
	private readonly string dummyHash;
	private readonly SemaphoreSlim gate = new(1);
	private readonly PasswordHasher<Account> hasher = new(Options.Create(new PasswordHasherOptions { IterationCount = 210000 }));
	public AccessStore(ServerConfig config)
	{
		this.config = config;
		path = Path.Combine(config.DataDirectory, "accounts.json");
		dummyHash = hasher.HashPassword(new Account(), "dummy-" + Guid.NewGuid());
	}

	/// <summary>
	/// If the callback throws, nothing is saved. When no file exists yet, anonymous access starts
	/// from the server config. The flag is also raised whenever an admin already exists.
	/// </summary>
	private async Task<T> AccessAsync<T>(Func<AccessState, T> action, bool save, CancellationToken ct)
	{
		await gate.WaitAsync(ct);
		try
		{
			var state = File.Exists(path)
				? JsonSerializer.Deserialize<AccessState>(await File.ReadAllTextAsync(path, ct), Json.Options) ?? new AccessState()
				: new AccessState { AllowAnonymousAccess = config.AllowAnonymousAccess };
			state.AdminInitialized |= state.Users.Any(u => u.IsAdmin);
			var value = action(state);
			if (save) await Json.SaveAsync(path, state, ct);
			return value;
		}
		finally { gate.Release(); }
	}

	private static string Hash(string value) =>
		 Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

	/// <summary>
	/// Hashing both sides first gives two 32-byte inputs, so FixedTimeEquals always compares equal
	/// lengths whatever the input strings are.
	/// </summary>
	private static bool Same(string a, string b) =>
		CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(a)),
			 SHA256.HashData(Encoding.UTF8.GetBytes(b)));

	public async Task<Viewer?> AuthenticateAsync(string token, CancellationToken ct)
	{
		// Out-of-range tokens are rejected before the file is read. Lookups never save, so expired
		// sessions are only pruned in AddSession.
		if (token.Length is < 1 or > 2048) return null;
		return await AccessAsync(state =>
		{
			var session = state.Sessions.FirstOrDefault(s => Same(s.Hash, Hash(token)) && s.ExpiresAt > DateTimeOffset.UtcNow);
			if (session is null) return null;
			var user = state.Users.FirstOrDefault(u => u.Id == session.UserId && u.Stamp == session.Stamp && u.Enabled);
			return user is null ? null : new Viewer(user.Id, user.DisplayName, user.IsAdmin, UserName: user.UserName);
		}, false, ct);
	}

	/// <summary>
	/// Expired sessions are dropped first, so only live ones count toward the limit of 10000. The
	/// token is 32 random bytes, which gives 64 lowercase hex characters.
	/// </summary>
	private static string AddSession(AccessState state, string id, string stamp)
	{
		state.Sessions.RemoveAll(s => s.ExpiresAt <= DateTimeOffset.UtcNow);
		if (state.Sessions.Count >= 10000) throw new InvalidDataException("Session limit reached.");
		var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
		state.Sessions.Add(new Session { Hash = Hash(token), UserId = id, Stamp = stamp, ExpiresAt = DateTimeOffset.UtcNow.AddDays(14) });
		return token;
	}

	private static bool NeedsSetup(AccessState state) =>
		 !state.AdminInitialized && !state.Users.Any(u => u.IsAdmin);
	public Task<bool> SetupRequiredAsync(CancellationToken ct) => AccessAsync(NeedsSetup, false, ct);
	/// <summary>
	/// Returns null once any admin exists. Otherwise it creates an enabled admin and signs that
	/// admin in.
	/// </summary>
	public Task<LoginResult?> RegisterFirstAdminAsync(RegisterRequest request, CancellationToken ct) => AccessAsync(state =>
	{
		if (!NeedsSetup(state)) return null;
		ValidateAccount(request.UserName, request.Password, request.DisplayName);
		if (state.Users.Any(u => u.UserName.Equals(request.UserName, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Username already exists.");
		var user = NewAccount(request.UserName, request.Password, request.DisplayName, true, true);
		state.Users.Add(user); state.AdminInitialized = true;
		return new LoginResult(AddSession(state, user.Id, user.Stamp), user.UserName, true);
	}, true, ct);

	public Task<LoginResult?> GoogleAsync(string subject, string email, bool canInitialize, CancellationToken ct) => AccessAsync(state =>
	{
		if (string.IsNullOrWhiteSpace(subject) || subject.Length > 255 || string.IsNullOrWhiteSpace(email) || email.Length > 254)
			throw new InvalidDataException("Invalid Google identity.");
		var user = state.Users.SingleOrDefault(u => u.GoogleSubject == subject);
		if (user is null)
		{
			var setup = NeedsSetup(state);
			// The first Google sign-in becomes admin only if the caller allows initialization.
			// Otherwise no account is created.
			if ((setup && !canInitialize) || state.Users.Count >= 1000) return null;
			var name = "google-" + Guid.NewGuid().ToString("N");
			// The user name is "google-" plus 32 hex characters. The random password is never
			// returned, so this account signs in through Google. The display name is the email,
			// cut to 100 characters.
			user = NewAccount(name, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), email[..Math.Min(100, email.Length)], setup, true);
			user.GoogleSubject = subject; state.Users.Add(user); state.AdminInitialized = true;
		}
		// A disabled account gets null, though a newly created account here is always enabled.
		return user.Enabled ? new LoginResult(AddSession(state, user.Id, user.Stamp), user.UserName, user.IsAdmin) : null;
	}, true, ct);

	private static void ValidateAccount(string? name, string? password, string? displayName)
	{
		// The pattern needs an alphanumeric first character followed by 2–63 more, so "ab" fails
		// and "abc" passes.
		if (name is null || password is null || displayName is null ||
			 !System.Text.RegularExpressions.Regex.IsMatch(name, "^[a-zA-Z0-9][a-zA-Z0-9_.-]{2,63}$") ||
			 displayName.Length > 100 || password.Length is < 12 or > 1024)
			throw new InvalidDataException("Use a username of 3–64 characters and a password of 12–1024 characters.");
	}
	private Account NewAccount(string name, string password, string displayName, bool admin, bool enabled)
	{
		// A blank display name falls back to the user name.
		var user = new Account { UserName = name, DisplayName = string.IsNullOrWhiteSpace(displayName) ? name : displayName, IsAdmin = admin, Enabled = enabled };
		user.PasswordHash = hasher.HashPassword(user, password);
		return user;
	}

	public Task<LoginResult?> LoginAsync(LoginRequest request, CancellationToken ct) => AccessAsync(state =>
	{
		// User names are matched case-insensitively, so "Alice" finds "alice".
		if (request.UserName.Length > 64 || request.Password.Length > 1024) return null;
		var user = state.Users.FirstOrDefault(u => u.UserName.Equals(request.UserName, StringComparison.OrdinalIgnoreCase));
		var result = hasher.VerifyHashedPassword(user ?? new Account(), user?.PasswordHash ?? dummyHash, request.Password);
		if (user is null || !user.Enabled || result == PasswordVerificationResult.Failed) return null;
		// Upgrades the stored hash after a successful check. For example, a hash made with fewer
		// iterations is rehashed at 210000, and the change is saved because the call saves.
		if (result == PasswordVerificationResult.SuccessRehashNeeded) user.PasswordHash = hasher.HashPassword(user, request.Password);
		return new LoginResult(AddSession(state, user.Id, user.Stamp), user.UserName, user.IsAdmin);
	}, true, ct);

	public Task<bool> LogoutAsync(string token, CancellationToken ct) => AccessAsync(state =>
	{
		// Reports true even when no session matched.
		state.Sessions.RemoveAll(s => Same(s.Hash, Hash(token))); return true;
	}, true, ct);

	public Task<AccessOptions> OptionsAsync(CancellationToken ct) => AccessAsync(state => new AccessOptions(state.AllowAnonymousAccess), false, ct);
	public Task<AccessOptions> SetOptionsAsync(AccessOptions options, CancellationToken ct) => AccessAsync(state =>
	{
		state.AllowAnonymousAccess = options.AllowAnonymousAccess; return options;
	}, true, ct);
	public Task<List<UserView>> UsersAsync(CancellationToken ct) => AccessAsync(state => state.Users.Select(u => u.View()).ToList(), false, ct);
	public Task<UserView> CreateAsync(CreateUser request, CancellationToken ct) => AccessAsync(state =>
	{
		ValidateAccount(request.UserName, request.Password, request.DisplayName);
		if (state.Users.Count >= 1000 || state.Users.Any(u => u.UserName.Equals(request.UserName, StringComparison.OrdinalIgnoreCase)))
			throw new InvalidDataException("Username already exists or user limit reached.");
		var user = NewAccount(request.UserName, request.Password, request.DisplayName, request.IsAdmin, request.Enabled);
		if (request.IsAdmin) state.AdminInitialized = true;
		state.Users.Add(user); return user.View();
	}, true, ct);
	public Task<UserView> UpdateAsync(string id, UpdateUser request, CancellationToken ct) => AccessAsync(state =>
	{
		var user = state.Users.FirstOrDefault(u => u.Id == id) ?? throw new InvalidDataException("Unknown user.");
		// Blocks demoting or disabling the only enabled admin. If A is the sole enabled admin, a
		// request with IsAdmin false throws, but it succeeds once admin B is also enabled.
		if (user.IsAdmin && user.Enabled && (!request.IsAdmin || !request.Enabled) &&
			 !state.Users.Any(u => u.Id != id && u.IsAdmin && u.Enabled)) throw new InvalidDataException("Keep at least one active administrator.");
		// A null password keeps the current hash. A non-null one must be 12–1024 characters.
		if (request.DisplayName.Length > 100 || (request.Password is not null && request.Password.Length is < 12 or > 1024))
			throw new InvalidDataException("Invalid user details or password length.");
		user.DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? user.UserName : request.DisplayName;
		user.IsAdmin = request.IsAdmin; user.Enabled = request.Enabled;
		if (request.IsAdmin) state.AdminInitialized = true;
		if (request.Password is not null) user.PasswordHash = hasher.HashPassword(user, request.Password);
		// Renewing the stamp on every update ends all of this user's sessions, so role and status
		// changes apply right away.
		user.Stamp = Guid.NewGuid().ToString("N"); return user.View();
	}, true, ct);

	public static bool CanRead(GameManifest game, Viewer viewer, IReadOnlyList<GameManifest> catalog)
	{
		if (viewer.IsAdmin) return true;
		// Any visibility value outside the three listed hides the item.
		bool Visible(GameManifest item) => item.Access.Visibility switch
		{
			"public" => true,
			 "authenticated" => !viewer.IsAnonymous,
			 "restricted" => !viewer.IsAnonymous && item.Access.AllowedUserIds.Contains(viewer.Id, StringComparer.Ordinal),
			 _ => false
		};
		if (!Visible(game)) return false;
		// An add-on also needs its base game to be present in the catalog and visible. For
		// example, a public add-on whose base game is "restricted" stays hidden from users who are
		// not on that base game's allow-list. Only one level of base game is checked.
		if (game.BaseGameId is null) return true;
		var baseGame = catalog.FirstOrDefault(g => g.Id == game.BaseGameId);
		return baseGame is not null && Visible(baseGame);
	}
}

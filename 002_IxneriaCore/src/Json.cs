/*
 * Writes a value as indented web-default JSON to a uniquely named temporary file beside the
 * target, then moves it over the target, deleting the temporary file if it remains. Settings
 * objects first pass through ClientSessions.SaveAsync.
 */
using System.Text.Json;

namespace Ixneria.Core;

public static partial class Json
{
	public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
	public static async Task SaveAsync<T>(string path, T value, CancellationToken ct = default)
	{
		if (value is ClientSettings settings) await ClientSessions.SaveAsync(settings, ct);
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try { await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, Options), ct); await MoveAsync(temp, path, ct); }
		finally { if (File.Exists(temp)) File.Delete(temp); }
	}

	public static Task MoveAsync(string temp, string path, CancellationToken ct = default)
	{
		ct.ThrowIfCancellationRequested();
		File.Move(temp, path, true);
		return Task.CompletedTask;
	}
}

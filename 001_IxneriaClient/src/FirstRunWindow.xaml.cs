/*
 * Runs the first-run dialog and a browser sign-in helper. The window gathers a language, one or
 * more library folders, a preferred folder, a data path and a server list, then passes them to
 * ClientDataStore.SelectAsync and returns the outcome in Result. The updating flag silences change
 * handlers while code sets controls, so only user edits set foldersEdited and serversEdited. Those
 * two flags decide whether SelectAsync gets the lists or null. GoogleLogin checks the server,
 * opens the browser, waits on a loopback port for the callback and exchanges the code.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Ixneria.Core;

namespace Ixneria.Client;

public partial class FirstRunWindow : Window
{
    /// <summary>
    /// Both stay null when the parameterless constructor is used, and Continue_Click then does
    /// nothing.
    /// </summary>
    private readonly ClientDataStore? store;
    private readonly ClientDataLocation? current;
    private readonly ObservableCollection<string> folders = [];
    /// <summary>
    /// saving cancels Closing while SelectAsync runs; the two edited flags turn into null arguments
    /// when false.
    /// </summary>
    private bool saving, updating, foldersEdited, serversEdited;
    /// <summary>
    /// Suggested first folder derived from the data path; DataPath_Changed rewrites FolderPath only
    /// while it still holds this value.
    /// </summary>
    private string? autoFolder;
    public string SelectedLanguage { get; private set; } = "cs";
    public ClientDataLocation? Result { get; private set; }
    /// <summary>
    /// MaxHeight is the work area minus 24 but at least 320, so a 1040-pixel work area gives 1016.
    /// Both lists share one collection. SizeChanged re-centres vertically because SizeToContent
    /// grows the window when panels appear.
    /// </summary>
    public FirstRunWindow() { InitializeComponent(); MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 24); Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24); GameFolders.ItemsSource = folders; PreferredFolder.ItemsSource = folders; SizeChanged += (_, _) => { if (IsLoaded && WindowState == WindowState.Normal && PresentationSource.FromVisual(this) is { }) { var screen = SystemParameters.WorkArea; Top = screen.Top + Math.Max(0, (screen.Height - ActualHeight) / 2); } }; Loaded += (_, _) => { if (folders.Count == 0) FocusPath(); else ContinueButton.Focus(); }; Translate(); Closing += (_, e) => { if (saving) e.Cancel = true; }; }
    /// <summary>
    /// this() has already translated with the default language, so Translate runs again once
    /// SelectedLanguage is loaded. updating keeps the filled-in server text from counting as an
    /// edit. With no Servers entries the single ServerUrl is shown instead.
    /// </summary>
    public FirstRunWindow(ClientDataStore store, ClientDataLocation current) : this() { this.store = store; this.current = current; updating = true; SelectedLanguage = current.Settings.Language; ServerAddresses.Text = current.Settings.Servers.Count > 0 ? string.Join(Environment.NewLine, current.Settings.Servers.Select(p => p.Url)) : current.Settings.ServerUrl; DataPath.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixneria", "Data"); autoFolder = Path.Combine(DataPath.Text, "games"); foreach (var folder in current.Settings.LibraryRoots) folders.Add(folder); FolderPath.Text = autoFolder; UpdateFolders(current.Settings.PreferredRoot); updating = false; Translate(); }
    private string T(string key) => UiText.Get(key, SelectedLanguage);
    /// <summary>
    /// Heading can be null before InitializeComponent has wired the named elements. Setting
    /// LanguageSelector.SelectedLanguage can raise LanguageChanged, and updating stops that from
    /// re-entering.
    /// </summary>
    private void Translate() { if (Heading is null) return; updating = true; Heading.Text = T("FirstFolderTitle"); DataLabel.Text = T("DataLabel"); Advanced.Header = T("Advanced"); ConfirmFolder.Content = T("ConfirmFolder"); ChooseFolder.Content = T("FirstRunBrowse"); PreferredLabel.Text = T("DestinationLabel"); AddFolderButton.Content = T("AddRootButton"); RemoveFolderButton.Content = T("RemoveRootButton"); ServersLabel.Text = T("ProfileLabel"); ServersHelp.Text = UiText.Help("InitialServers", SelectedLanguage); Suggestions.Translate(SelectedLanguage); BrowseButton.Content = T("FirstRunBrowse"); ContinueButton.Content = T("FirstRunContinue"); CancelButton.Content = T("CancelButton"); DataHelp.Text = UiText.Help("Data", SelectedLanguage); FoldersHelp.Text = UiText.Help("StorageHint", SelectedLanguage); PreferredHelp.Text = UiText.Help("DestinationLabel", SelectedLanguage); LanguageSelector.SelectedLanguage = SelectedLanguage; updating = false; }
    private void Language_Changed(object sender, EventArgs e) { if (updating || LanguageSelector is null) return; SelectedLanguage = LanguageSelector.SelectedLanguage; Translate(); }
    /// <summary>
    /// Relative paths and user-chosen folders are left alone. With D:\Ixneria typed, the untouched
    /// first-folder box becomes D:\Ixneria\games.
    /// </summary>
    private void DataPath_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (updating || foldersEdited || !Path.IsPathFullyQualified(DataPath.Text)) return; if (folders.Count == 0 && FolderPath.Text == autoFolder) FolderPath.Text = autoFolder = Path.Combine(DataPath.Text, "games"); }
    private void FocusPath() { FolderPath.Focus(); FolderPath.SelectAll(); }
    private void ChooseFolder_Click(object sender, RoutedEventArgs e) { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = T("FirstFolderTitle") }; if (Directory.Exists(FolderPath.Text)) dialog.InitialDirectory = FolderPath.Text; if (dialog.ShowDialog(this) == true) FolderPath.Text = dialog.FolderName; FocusPath(); }
    /// <summary>
    /// Marking Enter handled stops the default button from also firing; held-key repeats confirm
    /// nothing.
    /// </summary>
    private void FolderPath_KeyDown(object sender, KeyEventArgs e) { if (e.Key != Key.Enter) return; e.Handled = true; if (!e.IsRepeat) ConfirmFolder_Click(sender, e); }
    /// <summary>
    /// Works only while no folder is confirmed. A validated path that names an existing file is
    /// rejected, and every listed exception type shows the same InvalidFolder message.
    /// </summary>
    private void ConfirmFolder_Click(object sender, RoutedEventArgs e) { if (folders.Count != 0) return; try { var folder = ClientDataStore.ValidateGameFolder(FolderPath.Text.Trim(), AppContext.BaseDirectory); if (File.Exists(folder)) throw new InvalidDataException(T("InvalidFolder")); foldersEdited = true; folders.Add(folder); UpdateFolders(folder); ContinueButton.Focus(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException or NotSupportedException) { Error.Text = T("InvalidFolder"); FocusPath(); } }
    /// <summary>
    /// The folder count picks the phase: with none, only the path box shows; with one or more, the
    /// list and Continue show; with two or more, the preferred chooser shows too. preferred is
    /// matched case-insensitively, otherwise the first folder is chosen, and the list selection
    /// mirrors it.
    /// </summary>
    private void UpdateFolders(string? preferred) { var confirmed = folders.Count > 0; Error.Text = ""; FirstFolder.Visibility = ConfirmFolder.Visibility = confirmed ? Visibility.Collapsed : Visibility.Visible; ConfirmedFolders.Visibility = ContinueButton.Visibility = confirmed ? Visibility.Visible : Visibility.Collapsed; PreferredPanel.Visibility = folders.Count > 1 ? Visibility.Visible : Visibility.Collapsed; ConfirmFolder.IsDefault = !confirmed; ContinueButton.IsDefault = confirmed; PreferredFolder.SelectedItem = folders.FirstOrDefault(f => f.Equals(preferred, StringComparison.OrdinalIgnoreCase)) ?? folders.FirstOrDefault(); GameFolders.SelectedItem = PreferredFolder.SelectedItem; if (!confirmed) FocusPath(); }
    private void Browse_Click(object sender, RoutedEventArgs e) { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = T("DataLabel") }; if (Directory.Exists(DataPath.Text)) dialog.InitialDirectory = DataPath.Text; if (dialog.ShowDialog(this) == true) DataPath.Text = dialog.FolderName; }
    /// <summary>
    /// Folders already listed, ignoring case, are skipped, and the current preferred folder is kept
    /// if still present.
    /// </summary>
    private void AddFolder_Click(object sender, RoutedEventArgs e) { var dialog = new Microsoft.Win32.OpenFolderDialog { Title = T("StorageHint"), Multiselect = true }; if (dialog.ShowDialog(this) != true) return; foldersEdited = true; foreach (var folder in dialog.FolderNames) if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase)) folders.Add(folder); UpdateFolders(PreferredFolder.SelectedItem as string); }
    /// <summary>
    /// Removing the last folder puts its path back in the box, returning the dialog to the
    /// first-folder phase.
    /// </summary>
    private void RemoveFolder_Click(object sender, RoutedEventArgs e) { if (GameFolders.SelectedItem is not string folder) return; foldersEdited = true; folders.Remove(folder); if (folders.Count == 0) FolderPath.Text = folder; UpdateFolders(PreferredFolder.SelectedItem as string); }
    private void Preferred_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { if (!updating) foldersEdited = true; }
    private void Servers_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (!updating) serversEdited = true; }
    /// <summary>
    /// Lines are trimmed and blanks dropped. A suggestion is appended only if no existing line
    /// normalizes to the same URL, ignoring case. Unparsable lines never match and are kept.
    /// Rewriting Text marks the servers as edited.
    /// </summary>
    private void Suggestion_Added(object? sender, ServerSuggestion suggestion) { var addresses = ServerAddresses.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); if (!addresses.Any(address => { try { return ClientDataStore.NormalizeServerUrl(address).Equals(suggestion.Url, StringComparison.OrdinalIgnoreCase); } catch (InvalidDataException) { return false; } })) addresses.Add(suggestion.Url); ServerAddresses.Text = string.Join(Environment.NewLine, addresses); }
    /// <summary>
    /// A null preferred means nothing is confirmed yet. Disabling the window and setting saving
    /// block input and closing during the await. saving is cleared before DialogResult so Closing
    /// does not cancel it. On failure the advanced section opens so the data path and servers can
    /// be corrected.
    /// </summary>
    private async void Continue_Click(object sender, RoutedEventArgs e) { if (store is null || current is null) return; var preferred = folders.Count == 0 ? null : PreferredFolder.SelectedItem as string; if (preferred is null) { FocusPath(); return; } saving = true; IsEnabled = false; try { var location = await store.SelectAsync(current, DataPath.Text.Trim(), SelectedLanguage, AppContext.BaseDirectory, foldersEdited ? folders.ToList() : null, foldersEdited ? preferred : null, serversEdited ? ServerAddresses.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : null, ServerSuggestions.Load(AppContext.BaseDirectory)); Result = location; saving = false; DialogResult = true; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidDataException) { Advanced.IsExpanded = true; Error.Text = T("FirstRunError") + ex.Message; } finally { saving = false; IsEnabled = true; } }
}

internal static class GoogleLogin
{
    /// <summary>
    /// Only absolute URIs that OfficialLibrary accepts qualify.
    /// </summary>
    internal static bool Supported(string address) => Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri) && OfficialLibrary.IsOfficial(uri);
    internal static async Task<LoginResult> SignInAsync(string address, string unavailable, CancellationToken ct)
    {
        if (!Supported(address)) throw new InvalidDataException(unavailable);
        using var http = new HttpClient(OfficialLibrary.Transport(new Uri(address))) { BaseAddress = new Uri(address.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(15) };
        var status = await http.GetFromJsonAsync<JsonElement>("api/auth/status", ct);
        // A missing flag or false means unavailable; a non-boolean value makes GetBoolean throw.
        if (!status.TryGetProperty("googleEnabled", out var enabled) || !enabled.GetBoolean()) throw new InvalidDataException(unavailable);
        // Port 0 lets the system choose a free loopback port, which is then sent in the browser
        // URL.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // state is 64 hex characters and must return unchanged in the callback. The server
        // receives only the challenge, the SHA-256 hex of verifier, and verifier itself is sent
        // later at exchange.
        var state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var verifier = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var challenge = Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        Process.Start(new ProcessStartInfo($"https://{OfficialLibrary.Primary}/auth/google?port={port}&state={state}&challenge={challenge}") { UseShellExecute = true })?.Dispose();
        // Connections that don't carry a valid callback are dropped and the next one awaited; only
        // ct or a failed exchange ends the loop without a result.
        while (true)
        {
            using var connection = await listener.AcceptTcpClientAsync(ct);
            using var stream = connection.GetStream();
            using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each connection gets three seconds to send its first line; a timeout skips to the
            // next connection, while cancellation of ct propagates.
            read.CancelAfter(TimeSpan.FromSeconds(3));
            var buffer = new byte[2048]; var length = 0;
            try
            {
                // Reading stops at the first LF, a full 2048-byte buffer, or a closed stream.
                while (length < buffer.Length && !buffer.AsSpan(0, length).Contains((byte)10))
                {
                    var count = await stream.ReadAsync(buffer.AsMemory(length), read.Token);
                    if (count == 0) break;
                    length += count;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            var line = Encoding.ASCII.GetString(buffer, 0, length).Split('\r')[0];
            const string prefix = "GET /callback?code=";
            // Requires the prefix plus at least 64 characters before a code is cut out.
            if (!line.StartsWith(prefix, StringComparison.Ordinal) || line.Length < prefix.Length + 64) continue;
            var code = line.Substring(prefix.Length, 64);
            // The whole request line must be exactly the prefix, 64 hex digits, &state= with this
            // run's state, and " HTTP/1.1"; extra parameters or a different state are rejected.
            if (!code.All(Uri.IsHexDigit) || line != $"{prefix}{code}&state={state} HTTP/1.1") continue;
            // The exchange happens before replying, so a failing status throws and the browser
            // gets no page.
            using var reply = await http.PostAsJsonAsync("api/auth/google/exchange", new { code, verifier }, ct);
            reply.EnsureSuccessStatusCode();
            var result = await reply.Content.ReadFromJsonAsync<LoginResult>(ct) ?? throw new InvalidDataException(unavailable);
            // A failed write to the browser is ignored because the sign-in result is already in
            // hand.
            try { await stream.WriteAsync(Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nCache-Control: no-store\r\nContent-Type: text/html; charset=utf-8\r\nConnection: close\r\n\r\n<title>Ixneria</title><h1>Ixneria</h1><p>Přihlášení dokončeno. Můžeš se vrátit do aplikace.</p><p>Signed in. Return to the app.</p>"), ct); }
            catch (IOException) { }
            return result;
        }
    }
}

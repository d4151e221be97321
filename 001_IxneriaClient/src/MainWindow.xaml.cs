/*
 * Starts the client: loads the data location, runs the first-run dialog when no data folder is
 * chosen yet, restores the saved sessions, builds a LibraryHub over the settings and lists the
 * names in its catalog after refreshing every server. The sign-in row logs in to the server typed
 * in it, by user name and password or, for the official library, through Google.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Ixneria.Core;

namespace Ixneria.Client;

public partial class MainWindow : Window
{
    private LibraryHub? hub;
    private string language = "cs";

    public MainWindow()
    {
        InitializeComponent();
        Translate();
        Loaded += async (_, _) => await Guard(StartAsync);
        Closed += (_, _) => hub?.Dispose();
    }

    private string T(string key) => UiText.Get(key, language);
    private void Translate() { ServerLabel.Text = T("ServerLabel"); UserNameLabel.Text = T("UserNameLabel"); PasswordLabel.Text = T("PasswordLabel"); SignInButton.Content = T("SignIn"); GoogleButton.Content = T("GoogleSignIn"); }

    private async Task StartAsync()
    {
        var store = new ClientDataStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixneria"));
        var location = await store.LoadAsync();
        if (location.NeedsSelection)
        {
            var firstRun = new FirstRunWindow(store, location) { Owner = this };
            if (firstRun.ShowDialog() != true || firstRun.Result is null) { Close(); return; }
            location = firstRun.Result;
        }
        await ClientSessions.RestoreAsync(location.Settings);
        language = location.Settings.Language;
        Translate();
        hub = new LibraryHub(location.Settings, location.SettingsPath);
        ServerUrl.Text = hub.DefaultSession.Settings.ServerUrl;
        UserName.Text = hub.DefaultSession.Settings.UserName;
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        await hub!.RefreshAllAsync();
        Games.ItemsSource = hub.Catalog.Select(entry => entry.Game.Name).ToList();
        Error.Text = string.Join(Environment.NewLine, hub.EnabledSessions.Where(s => s.Error.Length > 0).Select(s => s.Settings.ServerUrl + ": " + s.Error));
    }

    private void ServerUrl_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => GoogleButton.Visibility = GoogleLogin.Supported(ServerUrl.Text) ? Visibility.Visible : Visibility.Collapsed;

    private async void SignIn_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (hub is null) return;
        var url = ClientDataStore.NormalizeServerUrl(ServerUrl.Text);
        var session = hub.DefaultSession;
        await hub.LoginAsync(session.Id, hub.Profile(session).Name, url, UserName.Text.Trim(), Password.Password, default);
        Password.Clear();
        await RefreshAsync();
    });

    private async void Google_Click(object sender, RoutedEventArgs e) => await Guard(async () =>
    {
        if (hub is null) return;
        var url = ClientDataStore.NormalizeServerUrl(ServerUrl.Text);
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        var result = await GoogleLogin.SignInAsync(url, T("GoogleUnavailable"), timeout.Token);
        var session = hub.DefaultSession;
        await hub.AcceptLoginAsync(session.Id, hub.Profile(session).Name, url, result, default);
        await RefreshAsync();
    });

    /// <summary>
    /// Shows network, file and input errors below the list instead of ending the app.
    /// </summary>
    private async Task Guard(Func<Task> action)
    {
        IsEnabled = false;
        try { await action(); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException) { Error.Text = ex.Message; }
        finally { IsEnabled = true; }
    }
}

/*
 * Lists the servers from ServerSuggestions as buttons; choosing one raises SuggestionAdded with
 * it. The control hides itself when there is nothing to suggest.
 */
using System.Windows;
using System.Windows.Controls;
using Ixneria.Core;

namespace Ixneria.Client;

public partial class SuggestedServers : UserControl
{
    public event EventHandler<ServerSuggestion>? SuggestionAdded;

    public SuggestedServers()
    {
        InitializeComponent();
        var suggestions = ServerSuggestions.Load(AppContext.BaseDirectory);
        Items.ItemsSource = suggestions;
        if (suggestions.Count == 0) Visibility = Visibility.Collapsed;
        Translate("cs");
    }

    public void Translate(string language) => Heading.Text = UiText.Get("SuggestedServers", language);

    private void Suggestion_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is ServerSuggestion suggestion) SuggestionAdded?.Invoke(this, suggestion);
    }
}

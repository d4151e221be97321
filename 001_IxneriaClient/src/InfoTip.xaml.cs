/*
 * Shows a question-mark button whose tooltip displays the Text property, which defaults to an
 * empty string.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ixneria.Client;

public partial class InfoTip : UserControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(InfoTip), new PropertyMetadata(""));
    
    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public InfoTip()
    {
        // The XAML tree must exist before the casts Button, ToolTip, TextBlock can reach the
        // tooltip's text to bind it.
        InitializeComponent();
        ((TextBlock)((ToolTip)((Button)Content).ToolTip).Content).SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding(nameof(Text)) { Source = this });
    }
}

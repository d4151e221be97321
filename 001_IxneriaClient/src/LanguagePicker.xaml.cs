/*
 * Lets the user pick Czech or English from a combo box showing a drawn flag and a name, and keeps
 * the code in a two-way SelectedLanguage defaulting to "cs". A combo selection writes the
 * property; a property change pushes the value back into the combo box and raises LanguageChanged,
 * and the inequality check in the selection handler ends that round trip.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ixneria.Client;

public partial class LanguagePicker : UserControl
{
    private sealed record LanguageOption(string Code, string Name, ImageSource Flag);

    public static readonly DependencyProperty SelectedLanguageProperty = DependencyProperty.Register(
        nameof(SelectedLanguage),
        typeof(string),
        typeof(LanguagePicker),
        new FrameworkPropertyMetadata("cs", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, Changed));

    public string SelectedLanguage
    {
        get => (string)GetValue(SelectedLanguageProperty);
        set => SetValue(SelectedLanguageProperty, value);
    }

    public event EventHandler? LanguageChanged;

    public LanguagePicker()
    {
        InitializeComponent();
        Options.ItemsSource = new[]
        {
            new LanguageOption("cs", "Čeština", Flag(false)),
            new LanguageOption("en", "English", Flag(true))
        };
        // The change callback does not run for the default value, so the combo box is synced by
        // hand here.
        Options.SelectedValue = SelectedLanguage;
    }

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var picker = (LanguagePicker)sender;
        if (picker.Options != null) picker.Options.SelectedValue = picker.SelectedLanguage;
        picker.LanguageChanged?.Invoke(picker, EventArgs.Empty);
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A code matching neither item leaves SelectedValue null, which is ignored, so the
        // property keeps that code.
        if (Options.SelectedValue is string code && code != SelectedLanguage) SelectedLanguage = code;
    }

    /// <summary>
    /// Draws a 30 by 20 flag: for English, navy with white and crimson diagonals and a cross,
    /// clipped to the frame; otherwise white over crimson with a navy triangle reaching the centre.
    /// </summary>
    private static ImageSource Flag(bool english)
    {
        DrawingGroup drawing = new();
        using (DrawingContext context = drawing.Open())
        {
            context.DrawRectangle(english ? Brushes.Navy : Brushes.White, null, new Rect(0, 0, 30, 20));
            if (english)
            {
                context.PushClip(new RectangleGeometry(new Rect(0, 0, 30, 20)));
                foreach (Pen pen in new[] { new Pen(Brushes.White, 5), new Pen(Brushes.Crimson, 2) })
                {
                    context.DrawLine(pen, new Point(0, 0), new Point(30, 20));
                    context.DrawLine(pen, new Point(30, 0), new Point(0, 20));
                }
                // The white bands are 8 wide against 4 for crimson, leaving a 2-unit white edge on
                // each side of the cross.
                context.DrawRectangle(Brushes.White, null, new Rect(11, 0, 8, 20));
                context.DrawRectangle(Brushes.White, null, new Rect(0, 6, 30, 8));
                context.DrawRectangle(Brushes.Crimson, null, new Rect(13, 0, 4, 20));
                context.DrawRectangle(Brushes.Crimson, null, new Rect(0, 8, 30, 4));
                context.Pop();
            }
            else
            {
                context.DrawRectangle(Brushes.Crimson, null, new Rect(0, 10, 30, 10));
                context.DrawGeometry(Brushes.Navy, null, Geometry.Parse("M0,0 L15,10 0,20 Z"));
            }
        }
        drawing.Freeze();
        return new DrawingImage(drawing);
    }
}

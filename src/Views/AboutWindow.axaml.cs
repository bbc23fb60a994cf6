/*
 * Backs an about dialog whose buttons open version and help windows modally over it, or close it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MarkdownPreview.Views;

public partial class AboutWindow : Window
{
    public AboutWindow() => InitializeComponent();

    /// <summary>
    /// Passing this makes the new window modal to the about dialog.
    /// </summary>
    void OnVersions(object? s, RoutedEventArgs e) => new VersionsWindow().ShowDialog(this);
    void OnHelp(object? s, RoutedEventArgs e) => new HelpWindow().ShowDialog(this);
    void OnClose(object? s, RoutedEventArgs e) => Close();
}

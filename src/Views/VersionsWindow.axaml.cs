/*
 * Fills the window's list with AppInfo.History once the XAML components are loaded.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MarkdownPreview.Services;

namespace MarkdownPreview.Views;

public partial class VersionsWindow : Window
{
    public VersionsWindow()
    {
        InitializeComponent();
        VersionsList.ItemsSource = AppInfo.History;
    }
}

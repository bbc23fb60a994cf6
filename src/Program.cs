/*
 * Starts the Avalonia desktop application and maps each view model to a view found by type name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using MarkdownPreview.ViewModels;

namespace MarkdownPreview;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

public class ViewLocator : IDataTemplate
{
    public Control Build(object? param)
    {
        if (param == null)
            return null!;

        // MarkdownPreview.ViewModels.MainWindowViewModel becomes MarkdownPreview.Views.MainWindow;
        // if Type.GetType finds no such type, a TextBlock naming the missing view is shown.
        var name = param.GetType().FullName!.Replace("ViewModels", "Views", StringComparison.Ordinal).Replace("ViewModel", string.Empty, StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
            return (Control)Activator.CreateInstance(type)!;

        return new TextBlock { Text = "View bulunamadı: " + name };
    }

    /// <summary>
    /// Only ViewModelBase instances are handed to this locator.
    /// </summary>
    public bool Match(object? data)
        => data is ViewModelBase;
}

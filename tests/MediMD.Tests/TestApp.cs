using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Threading;
using AvaloniaEdit;
using Markdown.Avalonia;
using MarkdownPreview;
using MarkdownPreview.Tests;
using MarkdownPreview.ViewModels;
using MarkdownPreview.Views;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkdownPreview.Tests;

public static class TestApp
{
    /// <summary>Settings and the recent list go under a folder of the test run's own.</summary>
    public static readonly string ConfigHome = Directory.CreateTempSubdirectory("medimd-config-").FullName;

    /// <summary>The desktop lifetime of the current test's application, as the start command has.</summary>
    private static ClassicDesktopStyleApplicationLifetime Desktop = null!;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        // The headless session sets the application up itself; a fresh desktop lifetime is put
        // where AppBuilder.SetupWithLifetime keeps it, as the start command's builder has one.
        var lifetimeField = typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        return AppBuilder.Configure<App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterPlatformServicesSetup(builder => lifetimeField.SetValue(builder,
                Desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown }));
    }

    /// <summary>Starts the program as its start command does, with the given arguments.</summary>
    public static MainWindow Start(params string[] args)
    {
        Desktop.Args = args;
        Application.Current!.OnFrameworkInitializationCompleted();
        var window = (MainWindow)Desktop.MainWindow!;
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public static MainWindowViewModel Vm(this MainWindow window) => (MainWindowViewModel)window.DataContext!;

    public static TextEditor Editor(this MainWindow window) => window.FindControl<TextEditor>("Editor")!;

    public static MarkdownScrollViewer Preview(this MainWindow window) => window.FindControl<MarkdownScrollViewer>("Preview")!;

    /// <summary>Lets the dispatcher run for the given time, timers included.</summary>
    public static void Wait(int milliseconds)
    {
        using var time = new CancellationTokenSource(milliseconds);
        Dispatcher.UIThread.MainLoop(time.Token);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses and releases a key as a QWERTY keyboard sends it.</summary>
    public static void Press(this TopLevel top, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        top.KeyPressQwerty(key, modifiers);
        top.KeyReleaseQwerty(key, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The button that shows the given text, clicked with the mouse.</summary>
    public static void Click(this Window window, string text)
    {
        var button = window.GetVisualDescendants().OfType<Button>()
            .First(b => b.IsEffectivelyVisible && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The newest window of the given type that the owner has open.</summary>
    public static T Open<T>(this Window owner) where T : Window
    {
        Wait(20);
        return owner.OwnedWindows.OfType<T>().Last(w => w.IsVisible);
    }

    public static string TempFile(string name, string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("medimd-").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }
}

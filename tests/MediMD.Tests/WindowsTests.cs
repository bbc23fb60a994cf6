/*
 * Tests the secondary windows and window-wide behaviour. These are help, version history, about,
 * and the theme switch with its saved setting and text contrast. Scrolling either pane is also
 * checked to keep the same heading in view in the other. Menu entries are reached through the
 * single button that has a MenuFlyout. Rendered text is gathered from both the markdown view's
 * CTextBlocks and plain TextBlocks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using ColorTextBlock.Avalonia;
using MarkdownPreview.Views;

namespace MarkdownPreview.Tests;

public class WindowsTests
{
    /// <summary>
    /// Rendered markdown text lives in CTextBlock and ordinary labels in TextBlock, so both kinds
    /// are gathered.
    /// </summary>
    private static List<string?> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<CTextBlock>().Select(t => t.Text)
            .Concat(root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text)).ToList();

    private static void ClickMenu(MainWindow window, string header)
    {
        // Single requires exactly one flyout button in the window and exactly one item with this
        // header.
        var item = window.GetVisualDescendants().OfType<Button>()
            .Select(b => b.Flyout).OfType<MenuFlyout>().Single()
            .Items.OfType<MenuItem>().Single(i => (string?)i.Header == header);
        // Raising Click on the item runs its action without opening the flyout.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Gives the opened window time to appear.
        TestApp.Wait(50);
    }

    [AvaloniaFact]
    public void Help_opens_from_the_menu_with_its_guide_rendered()
    {
        var window = TestApp.Start();
        ClickMenu(window, "Yardım");
        var texts = Texts(window.Open<HelpWindow>());
        Assert.Contains(texts, t => t?.Contains("Kullanım Kılavuzu") == true);
        Assert.Contains(texts, t => t?.Contains("arama çubuğunu açın") == true);
    }

    [AvaloniaFact]
    public void Version_history_shows_one_card_per_release()
    {
        var window = TestApp.Start();
        ClickMenu(window, "Sürüm Geçmişi");
        var versions = window.Open<VersionsWindow>();
        // The list has one item per History entry. Each entry's version, date and description must
        // appear as rendered text.
        Assert.Equal(AppInfo.History.Count, versions.FindControl<ItemsControl>("VersionsList")!.ItemCount);
        var texts = Texts(versions);
        foreach (var entry in AppInfo.History)
        {
            Assert.Contains(entry.Version, texts);
            Assert.Contains(entry.Date, texts);
            Assert.Contains(entry.Description, texts);
        }
    }

    [AvaloniaFact]
    public void About_opens_versions_and_help_and_closes()
    {
        var window = TestApp.Start();
        ClickMenu(window, "Hakkında");
        var about = window.Open<AboutWindow>();
        about.Click("Sürüm Geçmişi");
        about.Open<VersionsWindow>().Close();
        about.Click("Yardım");
        about.Open<HelpWindow>().Close();
        about.Click("Kapat");
        Assert.False(about.IsVisible);
    }

    [AvaloniaFact]
    public void Theme_switch_recolours_the_window_is_saved_and_keeps_the_preview_readable()
    {
        var window = TestApp.Start(TestApp.TempFile("t.md", "# Başlık\n\nGövde metni.\n"));
        TestApp.Wait(700);
        // The theme file sits under ConfigHome, which TestApp points the config folder at.
        var themeFile = Path.Combine(TestApp.ConfigHome, "Calletor Arge", "ValteFen Editör", "theme.txt");
        var preview = window.Preview();
        // Reads the colour of the preview's body paragraph.
        Color Body() => ((ISolidColorBrush)preview.GetVisualDescendants().OfType<CTextBlock>().Single(t => t.Text == "Gövde metni.").Foreground!).Color;

        ClickMenu(window, "Karanlık / Aydınlık mod");
        Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
        Assert.Equal(Color.Parse("#FF0F1215"), ((ISolidColorBrush)window.Background!).Color);
        Assert.Equal("dark", File.ReadAllText(themeFile));
        // The preview keeps a white page in dark mode, so its text must stay dark, with red below
        // 100.
        Assert.True(Body().R < 100, "preview text stays dark on its white page");

        Color Label(Window dialog, string text) => ((ISolidColorBrush)dialog.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text).Foreground!).Color;
        // Makes the document dirty so Yeni raises the save prompt.
        window.Editor().Document.Insert(0, "x");
        window.Click("Yeni");
        var prompt = window.Open<ConfirmSaveWindow>();
        Assert.True(Label(prompt, "Vazgeç").R < 100, "the prompt's plain buttons stay dark on white");
        prompt.Click("Vazgeç");
        ClickMenu(window, "Hakkında");
        var about = window.Open<AboutWindow>();
        Assert.True(Label(about, "Yardım").R < 100, "About's plain buttons stay dark on white");
        about.Click("Kapat");

        // Starting again re-runs the app's initialisation, which reads the saved theme back as
        // Dark.
        TestApp.Start();
        Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);

        // A second toggle returns to light and overwrites the saved file.
        ClickMenu(window, "Karanlık / Aydınlık mod");
        Assert.Equal(ThemeVariant.Light, Application.Current.ActualThemeVariant);
        Assert.Equal(Color.Parse("#FFEDEEF0"), ((ISolidColorBrush)window.Background!).Color);
        Assert.Equal("light", File.ReadAllText(themeFile));
    }

    [AvaloniaFact]
    public void Scrolling_one_pane_brings_the_same_heading_into_the_other()
    {
        var body = string.Concat(Enumerable.Range(1, 8).Select(i => $"## Bölüm {i}\n\n" + string.Concat(Enumerable.Repeat("satır\n\n", 15))));
        var window = TestApp.Start(TestApp.TempFile("uzun.md", body));
        // Waits for the preview to render before any positions are measured.
        TestApp.Wait(800);
        var editor = window.Editor();
        var preview = window.Preview();
        var scroll = preview.GetVisualDescendants().OfType<ScrollViewer>().First();
        var heading = window.GetVisualDescendants().OfType<CTextBlock>().Single(t => t.Text == "Bölüm 4");

        // The pointer rests over the pane that is about to be scrolled.
        window.MouseMove(editor.TranslatePoint(new Point(100, 100), window)!.Value);
        editor.GetVisualDescendants().OfType<ScrollViewer>().First().Offset =
            new Vector(0, editor.TextArea.TextView.GetVisualTopByDocumentLine(3 * 32 + 1));
        TestApp.Wait(100);

        // The preview must have scrolled to that heading's top, within one pixel.
        Assert.Equal(heading.Bounds.Y, scroll.Offset.Y, 1.0);

        window.MouseMove(preview.TranslatePoint(new Point(100, 100), window)!.Value);
        // Scrolls the preview to the "Bölüm 6" heading.
        scroll.Offset = new Vector(0, window.GetVisualDescendants().OfType<CTextBlock>().Single(t => t.Text == "Bölüm 6").Bounds.Y);
        TestApp.Wait(100);
        Assert.Contains(editor.TextArea.TextView.VisualLines, line => line.FirstDocumentLine.LineNumber == 5 * 32 + 1);
    }
}

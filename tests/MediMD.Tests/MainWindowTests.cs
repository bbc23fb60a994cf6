/*
 * Drives the headless main window through simulated keys and clicks. It covers starting with a
 * file, typing with a delayed preview, the find-and-replace bar, formatting from the toolbar and
 * shortcuts, and the unsaved-changes prompt. After each input the dispatcher is pumped, so
 * assertions see the finished work.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using MarkdownPreview.Services;
using MarkdownPreview.Views;

namespace MarkdownPreview.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Start_with_a_file_loads_it_into_editor_preview_title_and_status()
    {
        var path = TestApp.TempFile("notlar.md", "# Başlık\n\nMetin[^1].\n\n[^1]: Kaynak.\n");
        // The program is started with a bare file name. The working folder is switched to the
        // file's folder and restored right after, so the relative name resolves.
        var workingFolder = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Path.GetDirectoryName(path)!;
        var window = TestApp.Start("notlar.md");
        Environment.CurrentDirectory = workingFolder;
        var vm = window.Vm();
        // Waits past the preview delay so the rendered preview is up to date.
        TestApp.Wait(700);

        Assert.Equal(File.ReadAllText(path), window.Editor().Text);
        // The preview shows footnote references and definitions rewritten to superscript numbers.
        Assert.Equal("# Başlık\n\nMetin¹.\n\n¹ Kaynak.\n", window.Preview().Markdown);
        Assert.Equal("notlar.md — ValteFen Editör", window.Title);
        Assert.Equal("Açıldı: notlar.md", vm.StatusText);
        // The recent list stores the full path even though a relative name was given.
        Assert.Equal(path, vm.RecentFiles[0]);
    }

    [AvaloniaFact]
    public void Typing_updates_the_view_model_and_the_preview_350_ms_later()
    {
        var window = TestApp.Start(TestApp.TempFile("a.md", "\n\n[^1]: Kaynak.\n"));
        var vm = window.Vm();
        var preview = window.Preview();
        TestApp.Wait(700);
        // A snapshot taken before typing shows that the preview lags behind the editor.
        var before = preview.Markdown;

        window.Editor().TextArea.Focus();
        window.Editor().CaretOffset = 0;
        window.KeyTextInput("Metin[^1]");

        Assert.Equal(window.Editor().Text, vm.MarkdownText);
        // A leading "*" in the title marks the document as modified.
        Assert.StartsWith("*a.md", window.Title);
        // Right after typing, the view model already has the text but the preview has not yet
        // changed.
        Assert.Equal(before, preview.Markdown);
        TestApp.Wait(700);
        Assert.Equal("Metin¹\n\n¹ Kaynak.\n", preview.Markdown);
    }

    [AvaloniaFact]
    public void Find_bar_counts_moves_replaces_and_one_undo_reverts_replace_all()
    {
        var window = TestApp.Start(TestApp.TempFile("f.md", "bir iki bir üç bir"));
        var editor = window.Editor();
        var findBar = window.FindControl<Border>("FindBar")!;
        var label = window.FindControl<TextBlock>("MatchLabel")!;
        editor.TextArea.Focus();

        window.Press(PhysicalKey.F, RawInputModifiers.Control);
        Assert.True(findBar.IsVisible);
        window.KeyTextInput("bir");
        // Typing the query selects the first of three matches.
        Assert.Equal("1/3", label.Text);
        window.Press(PhysicalKey.Enter);
        Assert.Equal("2/3", label.Text);
        // Two steps back from match 2 go to 1 and then wrap to 3.
        window.Press(PhysicalKey.Enter, RawInputModifiers.Shift);
        window.Press(PhysicalKey.Enter, RawInputModifiers.Shift);
        Assert.Equal("3/3", label.Text);
        // The third "bir" starts at offset 15, after "bir iki bir üç ".
        Assert.Equal(15, editor.SelectionStart);

        window.FindControl<TextBox>("ReplaceBox")!.Text = "dört";
        // Replacing changes only the selected third match. The label then counts the two that
        // remain.
        window.Click("Değiştir");
        Assert.Equal("bir iki bir üç dört", editor.Text);
        Assert.Equal("1/2", label.Text);
        // Replace-all changes the remaining two and reports that count.
        window.Click("Tümü");
        Assert.Equal("dört iki dört üç dört", editor.Text);
        Assert.Equal("2 değişti", label.Text);

        editor.TextArea.Focus();
        // One undo reverts the whole replace-all, leaving the single earlier replacement in place.
        window.Press(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Equal("bir iki bir üç dört", editor.Text);
        window.Press(PhysicalKey.Escape);
        Assert.False(findBar.IsVisible);
    }

    [AvaloniaFact]
    public void Toolbar_and_shortcuts_format_the_selection()
    {
        var window = TestApp.Start(TestApp.TempFile("b.md", "# kelime\nikinci"));
        var editor = window.Editor();
        editor.TextArea.Focus();

        // Selects "kelime", which follows "# " at offset 2.
        editor.Select(2, 6);
        window.Press(PhysicalKey.B, RawInputModifiers.Control);
        Assert.Equal("# **kelime**\nikinci", editor.Text);
        // H2 replaces the line's heading level instead of adding a marker before the existing one.
        window.Click("H2");
        Assert.Equal("## **kelime**\nikinci", editor.Text);

        editor.Select(0, editor.Text.Length);
        // With every line selected, the bullet button prefixes each line, and a second click
        // removes the prefixes.
        window.Click("•");
        Assert.Equal("- ## **kelime**\n- ikinci", editor.Text);
        window.Click("•");
        Assert.Equal("## **kelime**\nikinci", editor.Text);
        // Numbering counts the selected lines from 1.
        window.Click("1.");
        Assert.Equal("1. ## **kelime**\n2. ikinci", editor.Text);

        editor.TextArea.Focus();
        // Selects the last word, "ikinci".
        editor.Select(editor.Text.Length - 6, 6);
        // Ctrl+K wraps the selection in a link and selects the "url" placeholder so it can be
        // typed over.
        window.Press(PhysicalKey.K, RawInputModifiers.Control);
        Assert.EndsWith("2. [ikinci](url)", editor.Text);
        Assert.Equal("url", editor.SelectedText);
    }

    [AvaloniaFact]
    public void New_and_close_ask_first_when_there_are_unsaved_changes()
    {
        var window = TestApp.Start(TestApp.TempFile("c.md", "metin"));
        var vm = window.Vm();
        // Editing makes the document dirty, so Yeni and closing must ask first.
        window.Editor().Document.Insert(0, "yeni ");

        window.Click("Yeni");
        // Cancelling the prompt leaves the text and the dirty flag as they were.
        window.Open<ConfirmSaveWindow>().Click("Vazgeç");
        Assert.Equal("yeni metin", vm.MarkdownText);
        Assert.True(vm.IsDirty);

        // Closing goes through the same prompt. Cancelling keeps the window open.
        window.Close();
        window.Open<ConfirmSaveWindow>().Click("Vazgeç");
        Assert.True(window.IsVisible);

        window.Click("Yeni");
        // "Kaydetme" drops the changes, empties the editor and resets the title to the untitled
        // name.
        window.Open<ConfirmSaveWindow>().Click("Kaydetme");
        Assert.Equal(string.Empty, window.Editor().Text);
        Assert.Equal("Adsız — ValteFen Editör", window.Title);
    }
}

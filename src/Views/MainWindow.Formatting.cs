/*
 * Adds or removes Markdown list and quote markers on a set of lines, and inserts link, image or
 * block snippets into the editor text. The line helpers are static and return new arrays; the
 * insert methods take the text and range from Selection or the caret and pass ReplaceRange the new
 * text plus two offsets within it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;

namespace MarkdownPreview.Views;

public partial class MainWindow : Window
{
    private static string[] ToggleBullets(string[] lines)
    {
        var text = lines.Where(l => l.Trim().Length > 0).ToList();
        // Markers are removed only when every non-blank line has one; a mixed set gets "- " on
        // each line.
        bool allBulleted = text.Count > 0 && text.All(l => Regex.IsMatch(l, @"^\s*[-*+]\s+"));
        return lines.Select(l => l.Trim().Length == 0 ? l
            : allBulleted ? Regex.Replace(l, @"^(\s*)[-*+]\s+", "$1") : "- " + l).ToArray();
    }

    private static string[] ToggleNumbers(string[] lines)
    {
        var text = lines.Where(l => l.Trim().Length > 0).ToList();
        if (text.Count > 0 && text.All(l => Regex.IsMatch(l, @"^\s*\d+\.\s+")))
            return lines.Select(l => l.Trim().Length == 0 ? l : Regex.Replace(l, @"^(\s*)\d+\.\s+", "$1")).ToArray();
        // Only non-blank lines are counted, so ["a", "", "b"] becomes "1. a", "", "2. b".
        int n = 1;
        return lines.Select(l => l.Trim().Length == 0 ? l : $"{n++}. {l}").ToArray();
    }

    private static string[] ToggleQuote(string[] lines)
    {
        var text = lines.Where(l => l.Trim().Length > 0).ToList();
        bool allQuoted = text.Count > 0 && text.All(l => Regex.IsMatch(l, @"^\s*>\s?"));
        // Blank lines get "> " too.
        return lines.Select(l => allQuoted ? Regex.Replace(l, @"^(\s*)>\s?", "$1") : "> " + l).ToArray();
    }

    private void InsertLink(bool image)
    {
        var (source, insertPos, endPos, selected) = Selection();
        string label = selected.Length > 0 ? selected : image ? "alt metin" : "bağlantı metni";
        string prefix = image ? "!" : string.Empty;
        string snippet = $"{prefix}[{label}](url)";
        // For an image labelled "x", this is insertPos + 1 + 1 + 1 + 2, the offset of "url" in
        // "![x](url)".
        int urlStart = insertPos + prefix.Length + 1 + label.Length + 2;
        ReplaceRange(source, insertPos, endPos, snippet, urlStart, urlStart + "url".Length);
    }

    private void InsertBlock(string snippet)
    {
        string source = _editor.Text ?? string.Empty;
        int caret = Math.Clamp(_editor.CaretOffset, 0, source.Length);
        string before = source[..caret];
        // A newline is added only when the caret is mid-line, so the snippet starts on its own
        // line.
        string insert = (before.Length > 0 && !before.EndsWith('\n') ? "\n" : string.Empty) + snippet;
        int end = caret + insert.Length;
        ReplaceRange(source, caret, caret, insert, end, end);
    }
}

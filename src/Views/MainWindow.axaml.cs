/*
 * Keeps a Markdown text editor and a rendered preview in step and adds find/replace, formatting
 * and image paste on top. User edits flow from the editor into the view model's MarkdownText, and
 * view-model changes flow back through SetEditorText; _syncingText stops each direction from
 * echoing the other. Scrolling is synced both ways through a heading-anchor map that EnsureAnchors
 * builds on demand and discards whenever PreviewMarkdown changes, with a proportional map used
 * when headings cannot be paired; _suppress marks offset changes made by this code so they are not
 * passed on again. Find and replace work on a list of match offsets that RecomputeMatches
 * rebuilds, and closing is paused so the view model can ask about unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using ColorTextBlock.Avalonia;
using Markdown.Avalonia;
using MarkdownPreview.Services;
using MarkdownPreview.ViewModels;

namespace MarkdownPreview.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The source editor; every handler below dereferences it without a null check.
    /// </summary>
    private TextEditor _editor = null!;
    /// <summary>
    /// The rendered Markdown control; its inner ScrollViewer is looked up later by ResolveScrollers
    /// rather than used directly.
    /// </summary>
    private MarkdownScrollViewer _preview = null!;
    /// <summary>
    /// Null until the preview's template yields a ScrollViewer; each sync entry point returns early
    /// while it is null, so the later null-forgiving uses are only reached after that check.
    /// </summary>
    private ScrollViewer? _previewScroll;
    private bool _suppress;      // guards against feedback loops while one pane scrolls the other

    // The preview follows the editor through shared source lines: every heading is an
    // anchor, and a piecewise-linear line<->y map through them is exact at each heading
    // and interpolates in between. When the anchors cannot be matched, scrolling falls
    // back to a proportional map.
    private readonly List<int> _srcHeadingLines = new();   // 1-based source line of each heading
    /// <summary>
    /// Pixel y of each rendered heading, paired by index with _srcHeadingLines; neither list is
    /// read unless _anchorsValid is true.
    /// </summary>
    private readonly List<double> _previewHeadingY = new(); // same index: its rendered y, 0..extent
    /// <summary>
    /// Stays false until EnsureAnchors finds equal, nonzero counts on both sides; reset whenever
    /// PreviewMarkdown changes.
    /// </summary>
    private bool _anchorsValid;
    /// <summary>
    /// The DataContext cast to the view model, or null for anything else; kept so the
    /// PropertyChanged subscription can be moved off it when the context changes.
    /// </summary>
    private MainWindowViewModel? _vm;

    // --- Editor state ---
    private bool _syncingText;   // guards reentrancy between VM <-> editor text updates

    // --- Find/Replace state ---
    private Border _findBar = null!;
    /// <summary>
    /// Search box of the find bar; its text is copied into _term by RecomputeMatches.
    /// </summary>
    private TextBox _searchBox = null!;
    private TextBox _replaceBox = null!;
    private TextBlock _matchLabel = null!;
    /// <summary>
    /// While true, OnEditorTextChanged skips its match recompute so a replace can finish before the
    /// list is rebuilt.
    /// </summary>
    private bool _replacing;                 // guards searchbox recompute during programmatic replaces
    private readonly List<int> _matches = new(); // document offsets (chars) of matches
    /// <summary>
    /// Index into _matches of the current hit; -1 means there is none.
    /// </summary>
    private int _matchIndex = -1;
    /// <summary>
    /// The search text captured at the last RecomputeMatches; match lengths come from this, not
    /// from the live box.
    /// </summary>
    private string _term = string.Empty;

    // Close flow: closing first lets the ViewModel ask to save pending changes.
    // _closeConfirmed lets the follow-up call through once that has been decided.
    private bool _closeConfirmed;


    /// <summary>
    /// Cancel must be set before the first await, because the closing decision is taken when the
    /// handler returns at that await. If the user agrees, _closeConfirmed lets the second Close()
    /// pass straight through this handler.
    /// </summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Nothing to ask when there is no view model, nothing is unsaved, or the confirmation has
        // already happened.
        if (_closeConfirmed || _vm is null || !_vm.IsDirty)
            return;

        e.Cancel = true;
        try
        {
            // A false result just leaves the window open with its cancelled close.
            if (await _vm.ConfirmDiscardChangesAsync())
            {
                _closeConfirmed = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // A failing confirmation keeps the window open and reports the message in the status
            // bar.
            _vm.StatusText = "Kapatma hatası: " + ex.Message;
        }
    }

    /// <summary>
    /// Unsubscribes from the previous view model first, so a replaced DataContext no longer pushes
    /// its text into this editor.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (_vm is not null)
            _vm.PropertyChanged -= OnViewModelPropertyChanged;

        _vm = DataContext as MainWindowViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnViewModelPropertyChanged;
            // Loads the text the new view model already holds, since no PropertyChanged will
            // announce an existing value.
            SetEditorText(_vm.MarkdownText);
        }
    }


    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Skipped while _syncingText is set, which means the change came from OnEditorTextChanged
        // and the editor already shows this text.
        if (e.PropertyName == nameof(MainWindowViewModel.MarkdownText) && !_syncingText)
            SetEditorText(_vm!.MarkdownText);

        // The rendered document changed, so the heading anchors are reread on next use.
        if (e.PropertyName == nameof(MainWindowViewModel.PreviewMarkdown))
            _anchorsValid = false;
    }

    /// <summary>
    /// Null becomes empty, and equal text is never reassigned, so a round trip of the same value
    /// raises no TextChanged.
    /// </summary>
    private void SetEditorText(string? text)
    {
        text ??= string.Empty;
        if (_editor.Text == text) return;
        // With the flag set, OnEditorTextChanged ignores the TextChanged this assignment raises.
        _syncingText = true;
        _editor.Text = text;
        _syncingText = false;
    }


    private void OnEditorTextChanged(object? sender, EventArgs e)
    {
        // Text written by SetEditorText returns here, before the find-bar refresh below as well.
        if (_syncingText) return;
        if (_vm is not null)
        {
            // The flag stops OnViewModelPropertyChanged from writing the same text back into the
            // editor.
            _syncingText = true;
            _vm.MarkdownText = _editor.Text; // drives the preview
            _syncingText = false;
        }

        // Keep match offsets coherent while the user types with the find bar open.
        if (_findBar.IsVisible && !_replacing)
            RecomputeMatches(selectFromCaret: false, select: false);
    }


    /// <summary>
    /// Posted at Background priority so the sync runs after the pending layout work, when the
    /// editor's scroll offset reflects the new caret.
    /// </summary>
    private void OnCaretPositionChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(SyncCaretToPreview, DispatcherPriority.Background);
    }


    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // The preview's ScrollViewer is a template child; resolve it per layout pass until it appears.
        LayoutUpdated += ResolveScrollers;
        // Called once right away in case the template is already applied; otherwise the
        // LayoutUpdated subscription retries after each layout pass.
        ResolveScrollers(null, EventArgs.Empty);
    }

    private void ResolveScrollers(object? sender, EventArgs e)
    {
        if (_previewScroll is null)
        {
            _previewScroll = FindScroll(_preview);
            // PropertyChanged fires for every change of Offset, whatever moved the view.
            if (_previewScroll is not null)
                _previewScroll.PropertyChanged += PreviewScrollPropertyChanged;
        }

        // Unsubscribes as soon as the scroller is found, so the visual-tree search stops running
        // on every layout.
        if (_previewScroll is not null)
            LayoutUpdated -= ResolveScrollers;
    }

    /// <summary>
    /// Returns the control itself if it is a ScrollViewer, else the first ScrollViewer among its
    /// visual descendants, or null when none exists yet.
    /// </summary>
    private static ScrollViewer? FindScroll(Control control)
    {
        return control as ScrollViewer
            ?? control.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
    }


    private void OnEditorScrolled(object? sender, EventArgs e)
    {
        // _suppress drops scroll events caused by this code's own offset changes.
        if (_suppress || _previewScroll is null)
            return;

        // A wheel over the preview already scrolls the preview pane itself.
        if (_preview.IsPointerOver)
            return;

        // Only scrolling the user drives from the editor moves the other pane.
        if (!_editor.IsPointerOver && !_editor.IsKeyboardFocusWithin)
            return;

        // The editor's top visible line drives the preview, not its caret line.
        SyncEditorToPreview(EditorTopLine());
    }


    /// <summary>
    /// Same guards as OnEditorScrolled, checked again because this runs later from the dispatcher
    /// queue and pointer or focus may have moved since the caret changed.
    /// </summary>
    private void SyncCaretToPreview()
    {
        if (_suppress || _previewScroll is null)
            return;

        if (_preview.IsPointerOver)
            return;
        if (!_editor.IsKeyboardFocusWithin && !_editor.IsPointerOver)
            return;

        SyncEditorToPreview(EditorTopLine());
    }

    /// <summary>
    /// The anchor map is tried first; topLine is only used on that path, and the fallback ignores
    /// it and copies the editor's scroll fraction instead.
    /// </summary>
    private void SyncEditorToPreview(int topLine)
    {
        EnsureAnchors();
        if (_anchorsValid)
        {
            SetPreviewOffset(PreviewYForLine(topLine));
            return;
        }

        // No usable anchor model falls back to the proportional map.
        SetFraction(_previewScroll!, EditorFraction());
    }


    private void PreviewScrollPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != ScrollViewer.OffsetProperty) return;
        // Only scrolling with the pointer over the preview drives the editor; offsets set by
        // SetPreviewOffset or SetFraction arrive while _suppress is true and are dropped.
        if (_suppress || _previewScroll is null || !_preview.IsPointerOver)
            return;
        EnsureAnchors();
        if (_anchorsValid)
        {
            // The preview's top edge maps to the line placed at the editor's top, mirroring
            // SyncEditorToPreview.
            ScrollEditorToLine(LineForPreviewY(_previewScroll.Offset.Y));
            return;
        }
        SetEditorFraction(FractionOf(_previewScroll));
    }


    /// <summary>
    /// Rebuilds both anchor lists only while invalid; once a pairing is found it is reused until
    /// PreviewMarkdown changes, but a mismatch leaves it invalid and the scan repeats on every
    /// call.
    /// </summary>
    private void EnsureAnchors()
    {
        if (_anchorsValid) return;
        _srcHeadingLines.Clear();
        _previewHeadingY.Clear();

        // Source side: a linear scan for ATX headings (levels 1-3), skipping fenced code.
        var srcLines = (_editor.Text ?? string.Empty).Split('\n');
        var inFence = false;
        for (var i = 0; i < srcLines.Length; i++)
        {
            var ln = srcLines[i];
            // A line whose first non-blank characters are three backticks opens or closes a fence,
            // and the fence line itself is never taken as a heading.
            if (Regex.IsMatch(ln, @"^\s*```"))
            {
                inFence = !inFence;
                continue;
            }
            // Needs one to three '#' at column 0 followed by whitespace and text, so '#### x', '
            // # x' and '#tag' are not anchors; i + 1 gives the editor's 1-based line number.
            if (!inFence && Regex.IsMatch(ln, @"^#{1,3}\s+\S"))
                _srcHeadingLines.Add(i + 1);
        }

        // Rendered side: headings are the large text blocks of the preview's content panel.
        var panel = FindPreviewContentPanel();
        // On the rendered side a heading is any CTextBlock child with FontSize above 15, and its
        // Bounds.Y inside the panel becomes the anchor; the two lists only count as paired when
        // their lengths match.
        if (panel is not null)
            foreach (var child in panel.Children)
                if (child is CTextBlock t && t.FontSize > 15)
                    _previewHeadingY.Add(t.Bounds.Y);

        // Both collections are in document order; the model is only used when they pair up.
        _anchorsValid = _srcHeadingLines.Count > 0
            && _srcHeadingLines.Count == _previewHeadingY.Count;
    }

    /// <summary>
    /// The Panel with the most direct children is taken as the document body; on a tie the first
    /// found in traversal order wins, and null comes back when the preview has no panel at all.
    /// </summary>
    private Panel? FindPreviewContentPanel()
    {
        Panel? best = null;
        foreach (var p in _preview.GetVisualDescendants().OfType<Panel>())
            if (best is null || p.Children.Count > best.Children.Count)
                best = p;
        return best;
    }


    /// <summary>
    /// Returns 1 while visual lines are invalid or when no line sits at the scroll offset;
    /// otherwise the document line at the top edge of the view.
    /// </summary>
    private int EditorTopLine()
    {
        var tv = _editor.TextArea.TextView;
        if (!tv.VisualLinesValid)
            return 1;
        return tv.GetDocumentLineByVisualTop(tv.ScrollOffset.Y)?.LineNumber ?? 1;
    }

    // Source-to-rendered map, exact at each anchor heading and linear between them.
    private double PreviewYForLine(int line)
    {
        var a = _srcHeadingLines; var b = _previewHeadingY;
        var extent = _previewScroll!.Extent.Height;
        if (line <= a[0])
            return (a[0] > 1 ? (line - 1) / (double)(a[0] - 1) : 0) * b[0];
        for (var i = 0; i < a.Count - 1; i++)
        {
            if (line < a[i + 1])
            {
                var span = a[i + 1] - a[i];
                var f = span > 0 ? (line - a[i]) / (double)span : 0d;
                return b[i] + f * (b[i + 1] - b[i]);
            }
        }
        var last = a.Count - 1;
        var total = _editor.Document?.LineCount ?? line;
        var tail = total > a[last] ? (line - a[last]) / (double)(total - a[last]) : 0d;
        return b[last] + tail * (extent - b[last]);
    }

    // Rendered y to source line, the reverse of PreviewYForLine over the same model.
    private int LineForPreviewY(double y)
    {
        var a = _srcHeadingLines; var b = _previewHeadingY;
        var extent = _previewScroll!.Extent.Height;
        // Inverse of the first segment: y = 50 with b[0] = 100 and a[0] = 5 gives 1 + 0.5 × 4 = 3.
        if (y <= b[0])
        {
            var f = b[0] > 0 ? y / b[0] : 0d;
            return (int)Math.Round(1d + f * (a[0] - 1));
        }
        // y ≈ 266.7 in segment 0 gives round(5 + (166.7/500) × 15) = 10, recovering the line
        // PreviewYForLine placed there.
        for (var i = 0; i < b.Count - 1; i++)
            if (y < b[i + 1])
            {
                var span = b[i + 1] - b[i];
                var f = span > 0 ? (y - b[i]) / span : 0d;
                return (int)Math.Round(a[i] + f * (a[i + 1] - a[i]));
            }
        // Past the last heading the remaining extent maps back onto the remaining lines; a result
        // past the end is clamped by ScrollEditorToLine.
        var last = b.Count - 1;
        var total = _editor.Document?.LineCount ?? a[last];
        var tail = extent > b[last] ? (y - b[last]) / (extent - b[last]) : 0d;
        return (int)Math.Round(a[last] + tail * (total - a[last]));
    }

    private void SetPreviewOffset(double y)
    {
        var sv = _previewScroll!;
        // Nothing moves when the content fits; otherwise the target is clamped to 0..Extent −
        // Viewport, and changes under half a pixel are skipped so rounding noise does not trigger
        // another sync.
        var max = sv.Extent.Height - sv.Viewport.Height;
        if (max <= 0) return;
        var nv = Math.Clamp(y, 0, max);
        if (Math.Abs(nv - sv.Offset.Y) < 0.5) return;
        try
        {
            // _suppress is held around the assignment so PreviewScrollPropertyChanged ignores the
            // Offset change it raises; finally clears it even if the setter throws.
            _suppress = true;
            sv.Offset = new Vector(sv.Offset.X, nv);
        }
        finally
        {
            _suppress = false;
        }
    }


    private void ScrollEditorToLine(int line)
    {
        var lines = _editor.Document?.LineCount ?? 1;
        // Clamped to 1..LineCount because the reverse map can land past the last line.
        line = Math.Clamp(line, 1, lines);
        try
        {
            _suppress = true;
            _editor.ScrollToLine(line);
        }
        finally
        {
            _suppress = false;
        }
    }

    /// <summary>Scroll fraction of a ScrollViewer: offset over the scrollable range, 0 when there is none.</summary>
    private static double FractionOf(ScrollViewer sv)
    {
        // With extent 2000, viewport 500 and offset 750 the fraction is 750 / 1500 = 0.5.
        var range = sv.Extent.Height - sv.Viewport.Height;
        return range > 0 ? Math.Clamp(sv.Offset.Y / range, 0d, 1d) : 0d;
    }

    /// <summary>Scroll target.Offset.Y so it sits the given fraction into target's scrollable range; the inverse of <see cref="FractionOf"/>.</summary>
    private void SetFraction(ScrollViewer target, double fraction)
    {
        var range = target.Extent.Height - target.Viewport.Height;
        if (range <= 0) return;
        // A fraction of 0.5 over a range of 1500 gives offset 750.
        var newOffset = Math.Clamp(fraction, 0d, 1d) * range;
        if (Math.Abs(newOffset - target.Offset.Y) < 0.5) return;
        try
        {
            _suppress = true;
            target.Offset = new Vector(target.Offset.X, newOffset);
        }
        finally
        {
            _suppress = false;
        }
    }

    /// <summary>Same scroll fraction as <see cref="FractionOf"/>, but over the editor's own extent, viewport and offset.</summary>
    private double EditorFraction()
    {
        var range = _editor.ExtentHeight - _editor.ViewportHeight;
        return range > 0 ? Math.Clamp(_editor.VerticalOffset / range, 0d, 1d) : 0d;
    }

    /// <summary><see cref="SetFraction"/>'s counterpart for the editor: set its absolute pixel offset from a shared fraction (0 top, 1 bottom).</summary>
    private void SetEditorFraction(double fraction)
    {
        var range = _editor.ExtentHeight - _editor.ViewportHeight;
        if (range <= 0) return;
        var newOffset = Math.Clamp(fraction, 0d, 1d) * range;
        if (Math.Abs(newOffset - _editor.VerticalOffset) < 0.5) return;
        try
        {
            // _suppress keeps the editor's resulting scroll event from being sent back to the
            // preview by OnEditorScrolled.
            _suppress = true;
            _editor.ScrollToVerticalOffset(newOffset);
        }
        finally
        {
            _suppress = false;
        }
    }

    // --- Keyboard: window-level find/format shortcuts ------------------------------------

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);

        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.F:
                    ShowFind();
                    e.Handled = true;
                    return;
                // Format shortcuts are editor-scoped: ctrl+B etc. must not reformat the
                // document while a text box (e.g. the find bar) has focus instead.
                case Key.B when _editor.IsKeyboardFocusWithin:
                    WrapSymmetric("**");
                    e.Handled = true;
                    return;
                case Key.I when _editor.IsKeyboardFocusWithin:
                    WrapSymmetric("*");
                    e.Handled = true;
                    return;
                case Key.K when _editor.IsKeyboardFocusWithin:
                    InsertLink(false);
                    e.Handled = true;
                    return;
            }
        }

        // Escape while the find bar is open: close it.
        if (e.Key == Key.Escape && _findBar.IsVisible)
        {
            HideFind();
            e.Handled = true;
        }
    }


    private void OnEditorTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        // The event is marked handled only after an image was saved and linked; with no image, on
        // other systems, or on failure it is left for the editor's normal paste.
        if (e.Key == Key.V && e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && OperatingSystem.IsWindows() && ClipboardImage.HasImage()
            && TryPasteImage())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Saves the clipboard PNG under a timestamped name and inserts a Markdown image link at the
    /// caret; any exception gives false so the caller falls back to a plain paste.
    /// </summary>
    private bool TryPasteImage()
    {
        try
        {
            var png = OperatingSystem.IsWindows() ? ClipboardImage.TryGetPng() : null;
            if (png is null) return false;

            var currentFile = _vm?.CurrentFilePath ?? string.Empty;
            // Local time down to milliseconds, so two pastes within the same second still get
            // distinct names.
            var name = $"gorsel_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png";
            string folder, linkPath;
            if (!string.IsNullOrEmpty(currentFile))
            {
                // Saved document: images/ beside it, with a relative link.
                folder = Path.Combine(Path.GetDirectoryName(currentFile)!, "images");
                linkPath = "images/" + name;
            }
            else
            {
                // Untitled document: the image lands in the user's Pictures folder with an
                // absolute link instead.
                folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MediMD");
                // Backslashes become forward slashes so the absolute link target uses one
                // separator style.
                linkPath = Path.Combine(folder, name).Replace('\\', '/');
            }

            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, name), png);

            InsertAtCaret($"![görsel]({linkPath})");
            if (_vm is not null)
                _vm.StatusText = "Görsel eklendi: " + name;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void InsertAtCaret(string text)
    {
        // The caret is clamped into the document; afterwards it sits just past the inserted text
        // and focus goes back to the editor.
        var at = Math.Clamp(_editor.CaretOffset, 0, _editor.Document.TextLength);
        _editor.Document.Insert(at, text);
        _editor.CaretOffset = at + text.Length;
        _editor.TextArea.Focus();
    }

    // --- Find bar wiring -----------------------------------------------------------------

    private void OnToggleFind(object? sender, RoutedEventArgs e)
    {
        if (_findBar.IsVisible) HideFind();
        else ShowFind();
    }

    private void ShowFind()
    {
        _findBar.IsVisible = true;
        // Seed the search term with the editor's current selection when sensible.
        var sel = _editor.SelectedText;
        // Only a single-line selection seeds the term; a multi-line one leaves the previous search
        // text in place.
        if (!string.IsNullOrEmpty(sel) && !sel.Contains('\n'))
            _searchBox.Text = sel;
        _searchBox.Focus();
        _searchBox.SelectAll();
        // Setting the box text may already have run OnSearchTextChanged; this call covers the case
        // where the text stayed the same.
        RecomputeMatches(selectFromCaret: true);
    }

    private void HideFind()
    {
        _findBar.IsVisible = false;
        _editor.TextArea.Focus();
    }

    /// <summary>
    /// Searching from the caret makes the first hit the one at or after the cursor rather than the
    /// first in the document.
    /// </summary>
    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Reactive highlighting: recompute as the user types.
        RecomputeMatches(selectFromCaret: true);
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Shift+Enter steps backwards, plain Enter forwards.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) FindPrev();
            else FindNext();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HideFind();
            e.Handled = true;
        }
    }

    private void OnFindNext(object? sender, RoutedEventArgs e) => FindNext();
    private void OnFindPrev(object? sender, RoutedEventArgs e) => FindPrev();
    private void OnCloseFind(object? sender, RoutedEventArgs e) => HideFind();
    private void OnReplace(object? sender, RoutedEventArgs e) => ReplaceCurrent();
    private void OnReplaceAll(object? sender, RoutedEventArgs e) => ReplaceAll();

    private void OnReplaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            ReplaceCurrent();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            HideFind();
            e.Handled = true;
        }
    }

    private void ReplaceCurrent()
    {
        // No current match, nothing to replace.
        if (_matchIndex < 0 || _matchIndex >= _matches.Count) return;

        var offset = _matches[_matchIndex];
        // The term length, cut to what is left of the document in case the text shrank since the
        // offsets were taken.
        var length = Math.Min(_term.Length, Math.Max(0, _editor.Document.TextLength - offset));
        var replacement = _replaceBox.Text ?? string.Empty;
        // Holding off the recompute in OnEditorTextChanged leaves a single rebuild below, after
        // the caret has been placed.
        _replacing = true;
        try
        {
            _editor.Document.Replace(offset, length, replacement);
        }
        finally
        {
            _replacing = false;
        }
        // Putting the caret after the replacement makes the caret-based recompute pick the next
        // occurrence rather than one inside the text just inserted.
        _editor.Select(offset + replacement.Length, 0);
        RecomputeMatches(selectFromCaret: true);
    }

    private void ReplaceAll()
    {
        // Needs a term and at least one match.
        if (string.IsNullOrEmpty(_term) || _matches.Count == 0) return;

        var replacement = _replaceBox.Text ?? string.Empty;
        var count = _matches.Count;
        _replacing = true;
        // BeginUpdate and EndUpdate batch all replacements into one document update.
        _editor.Document.BeginUpdate();
        try
        {
            // Back to front so earlier offsets stay valid.
            for (var i = _matches.Count - 1; i >= 0; i--)
            {
                // Going from the last match backwards keeps every earlier offset pointing at
                // unchanged text: with matches at 2 and 10 and 'ab' replaced by 'xyz', offset 2 is
                // still correct after 10 changes.
                var offset = _matches[i];
                var length = Math.Min(_term.Length, Math.Max(0, _editor.Document.TextLength - offset));
                _editor.Document.Replace(offset, length, replacement);
            }
        }
        finally
        {
            _editor.Document.EndUpdate();
            _replacing = false;
        }
        RecomputeMatches(selectFromCaret: false);
        // The count was taken before the recompute cleared the list, and this text overwrites the
        // label the recompute just wrote.
        _matchLabel.Text = $"{count} değişti";
    }

    /// <summary>
    /// Rebuilds every match offset from scratch, then picks the current index either from the caret
    /// or by keeping the old one.
    /// </summary>
    private void RecomputeMatches(bool selectFromCaret, bool select = true)
    {
        _term = _searchBox.Text ?? string.Empty;
        _matches.Clear();
        var text = _editor.Text ?? string.Empty;
        if (_term.Length > 0)
        {
            var pos = 0;
            // Ordinal, case-insensitive scan that resumes after each hit, so matches never
            // overlap: 'aa' in 'aaaa' gives 0 and 2, not 0, 1 and 2.
            while ((pos = text.IndexOf(_term, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                _matches.Add(pos);
                pos += _term.Length;
            }
        }

        if (_matches.Count == 0)
        {
            _matchIndex = -1;
            UpdateMatchLabel();
            return;
        }

        if (selectFromCaret)
        {
            // Starts from the selection when there is one, so searching again keeps the hit
            // already selected; with no match at or after it, the index wraps to 0.
            var from = _editor.SelectionLength > 0 ? _editor.SelectionStart : _editor.CaretOffset;
            var idx = _matches.FindIndex(m => m >= from);
            _matchIndex = idx >= 0 ? idx : 0;
        }
        else
        {
            // Otherwise the old index is kept, clamped into range, so -1 becomes 0.
            _matchIndex = Math.Clamp(_matchIndex, 0, _matches.Count - 1);
        }

        // select is false while typing in the editor, so the find bar leaves the user's caret and
        // selection alone.
        if (select)
        {
            SelectCurrentMatch();
            return;
        }
        UpdateMatchLabel();
    }

    private void FindNext()
    {
        if (_matches.Count == 0) return;
        // Wraps forward: with 3 matches, index 2 goes to 0, and -1 also goes to 0.
        _matchIndex = (_matchIndex + 1) % _matches.Count;
        SelectCurrentMatch();
    }

    private void FindPrev()
    {
        if (_matches.Count == 0) return;
        // Adding Count before the modulo keeps the result non-negative: from 0 with 3 matches, (0
        // − 1 + 3) % 3 = 2.
        _matchIndex = (_matchIndex - 1 + _matches.Count) % _matches.Count;
        SelectCurrentMatch();
    }

    private void SelectCurrentMatch()
    {
        // With no valid current match only the label is refreshed.
        if (_matchIndex < 0 || _matchIndex >= _matches.Count)
        {
            UpdateMatchLabel();
            return;
        }

        var offset = _matches[_matchIndex];
        var length = Math.Min(_term.Length, Math.Max(0, _editor.Document.TextLength - offset));
        _editor.Select(offset, length);
        // The caret goes to the match end, then both the editor and the preview scroll to the
        // match's line.
        _editor.CaretOffset = offset + length;
        TextLocation loc = _editor.Document.GetLocation(offset);
        _editor.ScrollTo(loc.Line, loc.Column);
        ScrollPreviewToLine(loc.Line);
        UpdateMatchLabel();
    }

    private void ScrollPreviewToLine(int line)
    {
        // Unlike the scroll handlers, there are no pointer or focus guards here, so a find always
        // moves the preview.
        if (_previewScroll is null) return;

        EnsureAnchors();
        if (_anchorsValid)
        {
            SetPreviewOffset(PreviewYForLine(line));
            return;
        }

        var lines = _editor.Document?.LineCount ?? 1;
        var fraction = lines > 1 ? (line - 1) / (double)(lines - 1) : 0d;
        SetFraction(_previewScroll, fraction);
    }

    private void UpdateMatchLabel()
    {
        // An empty term clears the label, no matches shows the no-match text, and otherwise a
        // 1-based position such as 3/7.
        if (string.IsNullOrEmpty(_term))
        {
            _matchLabel.Text = string.Empty;
            return;
        }
        if (_matches.Count == 0)
        {
            _matchLabel.Text = "eşleşme yok";
            return;
        }
        _matchLabel.Text = $"{_matchIndex + 1}/{_matches.Count}";
    }

    // --- Formatting toolbar ----------------------------------------------------------------

    private void OnBold(object? sender, RoutedEventArgs e) => WrapSymmetric("**");
    private void OnItalic(object? sender, RoutedEventArgs e) => WrapSymmetric("*");
    private void OnStrike(object? sender, RoutedEventArgs e) => WrapSymmetric("~~");
    private void OnInlineCode(object? sender, RoutedEventArgs e) => WrapSymmetric("`");

    private void OnHeading(object? sender, RoutedEventArgs e)
    {
        // The heading level comes from the button's Tag; 1 when it is missing.
        var level = int.TryParse((sender as Control)?.Tag?.ToString(), out var parsed) ? parsed : 1;
        SetHeading(level);
    }

    private void OnBulletList(object? sender, RoutedEventArgs e) => TransformSelectedLines(ToggleBullets);
    private void OnNumberedList(object? sender, RoutedEventArgs e) => TransformSelectedLines(ToggleNumbers);
    private void OnQuote(object? sender, RoutedEventArgs e) => TransformSelectedLines(ToggleQuote);
    private void OnLink(object? sender, RoutedEventArgs e) => InsertLink(false);
    private void OnImage(object? sender, RoutedEventArgs e) => InsertLink(true);

    private void OnCodeBlock(object? sender, RoutedEventArgs e)
    {
        var (text, start, end, selected) = Selection();
        // The selection goes on its own line between fences; the new selection starts 4 characters
        // in, after the opening fence and its newline, and covers the original text.
        var block = "```\n" + selected + "\n```";
        ReplaceRange(text, start, end, block, start + 4, start + 4 + selected.Length);
    }

    /// <summary>
    /// Inserts a two-column table with a header row, separator row and one body row.
    /// </summary>
    private void OnTable(object? sender, RoutedEventArgs e) =>
        InsertBlock("| Başlık 1 | Başlık 2 |\n| --- | --- |\n| Hücre 1 | Hücre 2 |\n");

    private void OnHorizontalRule(object? sender, RoutedEventArgs e) => InsertBlock("---\n");

    private (string Text, int Start, int End, string Selected) Selection()
    {
        var text = _editor.Text ?? string.Empty;
        // Start and length are clamped into the current text so Substring cannot run out of range;
        // End is Start + length.
        var start = Math.Clamp(_editor.SelectionStart, 0, text.Length);
        var length = Math.Clamp(_editor.SelectionLength, 0, text.Length - start);
        var end = start + length;
        return (text, start, end, text.Substring(start, length));
    }

    private void ReplaceRange(string text, int start, int end, string replacement, int selectStart, int selectEnd)
    {
        // Selection bounds are offsets in the text after the replacement and are clamped to its
        // new length; the caret goes to selectEnd and focus returns to the editor.
        _editor.Document.Replace(start, end - start, replacement);
        var length = _editor.Document.TextLength;
        selectStart = Math.Clamp(selectStart, 0, length);
        selectEnd = Math.Clamp(selectEnd, 0, length);
        _editor.Select(selectStart, selectEnd - selectStart);
        _editor.CaretOffset = selectEnd;
        _editor.TextArea.Focus();
    }

    private void WrapSymmetric(string marker)
    {
        var (text, start, end, selected) = Selection();
        var wrapped = marker + selected + marker;
        // 'word' at 10..14 wrapped in '**' becomes '**word**' with the selection at 12..16, still
        // on 'word'; with nothing selected the caret lands between the markers.
        ReplaceRange(text, start, end, wrapped, start + marker.Length, start + marker.Length + selected.Length);
    }

    private void TransformSelectedLines(Func<string[], string[]> transform)
    {
        var text = _editor.Text ?? string.Empty;
        var selStart = Math.Clamp(_editor.SelectionStart, 0, text.Length);
        var selEnd = Math.Clamp(_editor.SelectionStart + _editor.SelectionLength, 0, text.Length);
        // Widens the selection to whole lines: lineStart is just after the newline before
        // selStart, or 0.
        var lineStart = selStart == 0 ? 0 : text.LastIndexOf('\n', selStart - 1) + 1;
        // lineEnd is the next newline at or after selEnd, or the end of text; that newline stays
        // outside the block.
        var nl = selEnd >= text.Length ? -1 : text.IndexOf('\n', selEnd);
        var lineEnd = nl < 0 ? text.Length : nl;
        if (lineEnd < selEnd) lineEnd = selEnd;

        var block = text.Substring(lineStart, lineEnd - lineStart);
        // The transform receives and returns the block's lines; they are rejoined with '\n' and
        // the whole result becomes the new selection.
        var result = string.Join('\n', transform(block.Split('\n')));
        ReplaceRange(text, lineStart, lineEnd, result, lineStart, lineStart + result.Length);
    }

    private static string SetHeading(string line, int level)
    {
        // Removes any existing one-to-six '#' prefix and its surrounding whitespace before adding
        // the new level, so level 2 turns '### Title' into '## Title'.
        var body = Regex.Replace(line, @"^\s*#{1,6}\s*", string.Empty);
        return new string('#', level) + " " + body;
    }

    // --- Help / versions / about ---------------------------------------------------------

    private void OnHelp(object? sender, RoutedEventArgs e) => new HelpWindow().ShowDialog(this);

    /// <summary>
    /// Each dialog is a new instance shown modally with this window as owner.
    /// </summary>
    private void OnVersions(object? sender, RoutedEventArgs e) => new VersionsWindow().ShowDialog(this);

    private void OnAbout(object? sender, RoutedEventArgs e) => new AboutWindow().ShowDialog(this);

    /// <summary>Toolbar's ☾/☀: flip between the dark and light variants and remember the choice.</summary>
    private void OnToggleTheme(object? sender, RoutedEventArgs e)
    {
        var app = Application.Current;
        if (app is null) return;
        // Reads ActualThemeVariant, the theme in effect, so a default theme that resolved to dark
        // flips to light.
        var next = app.ActualThemeVariant == ThemeVariant.Dark
            ? ThemeVariant.Light
            : ThemeVariant.Dark;
        app.RequestedThemeVariant = next;
        // The choice is stored as the plain string "dark" or "light".
        AppSettings.SaveTheme(next == ThemeVariant.Dark ? "dark" : "light");
    }
}

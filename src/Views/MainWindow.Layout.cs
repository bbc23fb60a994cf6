/*
 * Builds the whole main window in code rather than in markup. The constructor calls
 * InitializeComponent, which sets up a name scope and adds the shared button and text styles. It
 * then stacks a top toolbar, a Markdown formatting bar, a hidden find-and-replace bar, a status
 * bar and the editor and preview panes into one DockPanel. Most visible state comes through
 * bindings to the DataContext: commands, title, status text, recent files and preview Markdown.
 * The editor, search boxes and find bar are kept in fields for the event handlers. Theme-dependent
 * colours are attached through Resource as DynamicResource bindings, so a theme switch restyles
 * them without rebuilding anything.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using AvaloniaEdit;
using Markdown.Avalonia;
using System;
using MarkdownPreview.ViewModels;

namespace MarkdownPreview.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The find-related buttons are stored in fields and also registered by name in the window's
    /// name scope, so handlers can reach them after construction.
    /// </summary>
    private Button FindButton;
    private Button PrevButton;
    private Button NextButton;
    private Button CloseFindButton;

    public MainWindow()
    {
        InitializeComponent();
        Closing += OnWindowClosing;
        DataContextChanged += OnDataContextChanged;
        Loaded += OnLoaded;
        // Tunnel phase, so Ctrl+F reaches the window's find bar before the editor's own search
        // panel takes it.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        // These subscriptions must come after InitializeComponent, because _editor is only
        // assigned inside BuildPanes; placing them earlier would dereference a null editor. The
        // editor also gets its own tunnel-phase key handler, so its keys are seen before the text
        // area acts on them.
        _editor.TextChanged += OnEditorTextChanged;
        _editor.TextArea.Caret.PositionChanged += OnCaretPositionChanged;
        _editor.TextArea.TextView.ScrollOffsetChanged += OnEditorScrolled;
        _editor.AddHandler(KeyDownEvent, OnEditorTunnelKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Sets a fresh NameScope on the window before any control is built, so every Named call
    /// registers into it, and calls Complete only after all bars exist. The order of children
    /// matters. A DockPanel lays children out in the order they are added, and the last child fills
    /// what remains. So the three Top bars stack downwards in insertion order, and the Bottom
    /// status bar must come before the panes. The panes have no dock set and take the centre.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MediMD/Assets/app.ico")));
        Width = 1100;
        Height = 700;
        MinWidth = 640;
        MinHeight = 420;
        Resource(this, TemplatedControl.BackgroundProperty, "AppBg");
        this.Bind(TitleProperty, new Binding("Title"));

        AddWindowStyles();

        var root = new DockPanel();
        Content = root;
        root.Children.Add(BuildTopBar(nameScope));
        root.Children.Add(BuildFormatBar());
        root.Children.Add(BuildFindBar(nameScope));
        root.Children.Add(BuildStatusBar());
        root.Children.Add(BuildPanes(nameScope));

        nameScope.Complete();
    }

    /// <summary>
    /// Registers window-level styles keyed on style classes, so a control built below picks one up
    /// just by adding the class name: tool, accent, icon, panelHeader, fmt or sep.
    /// </summary>
    private void AddWindowStyles()
    {
        // Base look for tool buttons is flat and borderless, with the foreground bound to the
        // AppText resource so it follows the theme.
        Styles.Add(new Style(x => x.OfType<Button>().Class("tool"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppText"))
            }
        });
        // Hover and pressed colours are set on the template's ContentPresenter rather than on
        // Button.Background, because the button theme paints those states on the presenter and
        // would override a plain Background setter. The hover colour tracks AppHover, while the
        // pressed colour is the same literal brush in either theme.
        Styles.Add(PresenterStyle("tool", ":pointerover", new DynamicResourceExtension("AppHover")));
        Styles.Add(PresenterStyle("tool", ":pressed", Hex("#DADDE1")));

        Styles.Add(new Style(x => x.OfType<Button>().Class("accent"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Hex("#2F5496")),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7))
            }
        });
        // The accent button keeps literal colours in both themes, so its hover and pressed shades
        // are fixed brushes rather than resource lookups.
        Styles.Add(PresenterStyle("accent", ":pointerover", Hex("#3A66B7")));
        Styles.Add(PresenterStyle("accent", ":pressed", Hex("#274680")));

        // Icon glyphs use a comma-separated family list, so the second family is tried when the
        // first is not installed. Centering them vertically keeps each glyph level with the label
        // beside it in IconButton.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("icon"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets")),
                new Setter(TextBlock.FontSizeProperty, 15d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Pane captions are small and semi-bold, with their colour following AppMuted.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("panelHeader"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AppMuted"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Button>().Class("fmt"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(9, 5)),
                new Setter(Layoutable.MarginProperty, new Thickness(1, 2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AppText")),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(Layoutable.MinWidthProperty, 34d),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
            }
        });
        Styles.Add(PresenterStyle("fmt", ":pointerover", new DynamicResourceExtension("AppHover")));
        Styles.Add(PresenterStyle("fmt", ":pressed", Hex("#DADDE1")));

        // Styles SeparatorLine as a 1-by-20 strip in the AppBorder colour. VerticalDivider builds
        // a similar strip with local values instead, so the two are styled independently.
        Styles.Add(new Style(x => x.OfType<Border>().Class("sep"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AppBorder")),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 3)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
    }

    /// <summary>
    /// Builds the top toolbar as two horizontal StackPanels placed in the same single cell of a
    /// Grid. Their Left and Right alignments push the file actions to one edge and the export and
    /// help actions to the other. Most buttons bind Command to a view-model command by name, so
    /// whether they are enabled follows each command's CanExecute.
    /// </summary>
    private Control BuildTopBar(INameScope scope)
    {
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // IconButton builds an icon-plus-label button with a tooltip; among these file buttons
        // only the glyph, texts and Command binding differ.
        var newButton = IconButton("tool", "\uE7C3", "Yeni", "Yeni belge");
        newButton.Bind(Button.CommandProperty, new Binding("NewCommand"));
        left.Children.Add(newButton);

        var openButton = IconButton("tool", "\uE8E5", "Aç", "Markdown dosyası aç");
        openButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        left.Children.Add(openButton);

        // The recent-files button has no command; clicking it opens its flyout. Inside, the
        // placeholder is visible only while HasRecentFiles is false, since the ! in the binding
        // path negates the value. The list renders RecentFiles with RecentFileTemplate.
        var recentButton = IconButton("tool", "\uE81C", "Son", "Son açılan dosyalar");
        var noRecentText = new TextBlock
        {
            Text = "Son açılan dosya yok",
            Padding = new Thickness(10, 8)
        };
        noRecentText.Bind(Visual.IsVisibleProperty, new Binding("!HasRecentFiles"));
        Resource(noRecentText, TextBlock.ForegroundProperty, "AppMuted");
        var recentList = new ItemsControl
        {
            ItemTemplate = RecentFileTemplate
        };
        recentList.Bind(ItemsControl.ItemsSourceProperty, new Binding("RecentFiles"));
        // The panel's MinWidth of 280 and MaxWidth of 480 keep the flyout from shrinking to the
        // placeholder's width or stretching for very long entries.
        recentButton.Flyout = new Flyout
        {
            Content = new StackPanel
            {
                MinWidth = 280,
                MaxWidth = 480,
                Children = { noRecentText, recentList }
            }
        };
        left.Children.Add(recentButton);

        var saveButton = IconButton("tool", "\uE74E", "Kaydet", "Markdown olarak kaydet");
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));
        left.Children.Add(saveButton);

        left.Children.Add(VerticalDivider());

        // The find button's Click goes to OnToggleFind instead of a bound command, so showing and
        // hiding the find bar is handled by the window itself.
        FindButton = Named(scope, "FindButton", IconButton("tool", "\uE721", "Bul", "Metin ara (Ctrl+F)"));
        FindButton.Click += OnToggleFind;
        left.Children.Add(FindButton);

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // The PDF button uses the plain tool style but passes its own icon brush. As a local
        // value, that brush overrides the foreground the glyph would otherwise inherit from the
        // button.
        var pdfButton = IconButton("tool", "\uEA90", "PDF'e Aktar", "Gerçek bir .pdf dosyası üret", Hex("#C0392B"));
        pdfButton.Bind(Button.CommandProperty, new Binding("ExportPdfCommand"));
        right.Children.Add(pdfButton);

        // The Word button uses the accent style, and its glyph is set to white explicitly to match
        // the white foreground that style gives the button.
        var wordButton = IconButton("accent", "\uE898", "Word'e Aktar", "Gerçek bir .docx dosyası üret", Brushes.White);
        wordButton.Bind(Button.CommandProperty, new Binding("ExportDocxCommand"));
        right.Children.Add(wordButton);

        right.Children.Add(VerticalDivider());

        // The menu items use Click handlers rather than bound commands, so theme switching and the
        // help, version and about actions are handled by the window.
        var themeItem = new MenuItem { Header = "Karanlık / Aydınlık mod" };
        themeItem.Click += OnToggleTheme;
        var helpItem = new MenuItem { Header = "Yardım" };
        helpItem.Click += OnHelp;
        var versionsItem = new MenuItem { Header = "Sürüm Geçmişi" };
        versionsItem.Click += OnVersions;
        var aboutItem = new MenuItem { Header = "Hakkında" };
        aboutItem.Click += OnAbout;

        // The help button shows only a glyph and opens a MenuFlyout on click. The two Separators
        // split the items into three groups: theme, help and versions, and about.
        var helpButton = new Button
        {
            Content = IconText("\uE897"),
            Flyout = new MenuFlyout
            {
                Items = { themeItem, new Separator(), helpItem, versionsItem, new Separator(), aboutItem }
            }
        };
        helpButton.Classes.Add("tool");
        ToolTip.SetTip(helpButton, "Yardım ve bilgi");
        right.Children.Add(helpButton);

        // Only the bottom edge is bordered, drawing one line between this toolbar and the bar
        // docked beneath it.
        var bar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 9),
            Child = new Grid { Children = { left, right } }
        };
        DockPanel.SetDock(bar, Dock.Top);
        Resource(bar, Border.BackgroundProperty, "AppSurface");
        Resource(bar, Border.BorderBrushProperty, "AppBorder");
        return bar;
    }

    /// <summary>
    /// Builds the Markdown formatting bar. A WrapPanel lets the buttons flow onto a second row when
    /// the window is too narrow for one, instead of clipping them. Each button comes from
    /// FormatButton with a tooltip naming the syntax and a label styled to preview that formatting.
    /// </summary>
    private Control BuildFormatBar()
    {
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };

        buttons.Children.Add(FormatButton("Kalın — **metin**  (Ctrl+B)",
            new TextBlock { Text = "B", FontWeight = FontWeight.Bold }, OnBold));
        buttons.Children.Add(FormatButton("İtalik — *metin*  (Ctrl+I)",
            new TextBlock { Text = "I", FontStyle = FontStyle.Italic }, OnItalic));
        buttons.Children.Add(FormatButton("Üstü çizili — ~~metin~~",
            new TextBlock { Text = "S", TextDecorations = TextDecorations.Strikethrough }, OnStrike));
        buttons.Children.Add(FormatButton("Satır içi kod — `metin`",
            new TextBlock { Text = "</>", FontFamily = new FontFamily("Cascadia Code, Consolas, monospace"), FontSize = 12 }, OnInlineCode));
        // SeparatorLine groups the buttons visually and is styled entirely by the sep class.
        buttons.Children.Add(SeparatorLine());

        // The three heading buttons share OnHeading. Only the Tag string "1", "2" or "3", which
        // FormatButton stores on the Button, tells them apart for that shared handler.
        buttons.Children.Add(FormatButton("Başlık 1 — # ",
            new TextBlock { Text = "H1", FontWeight = FontWeight.SemiBold }, OnHeading, "1"));
        buttons.Children.Add(FormatButton("Başlık 2 — ## ",
            new TextBlock { Text = "H2", FontWeight = FontWeight.SemiBold }, OnHeading, "2"));
        buttons.Children.Add(FormatButton("Başlık 3 — ### ",
            new TextBlock { Text = "H3", FontWeight = FontWeight.SemiBold }, OnHeading, "3"));
        buttons.Children.Add(SeparatorLine());

        buttons.Children.Add(FormatButton("Madde listesi — - ", new TextBlock { Text = "•" }, OnBulletList));
        buttons.Children.Add(FormatButton("Numaralı liste — 1. ", new TextBlock { Text = "1." }, OnNumberedList));
        buttons.Children.Add(FormatButton("Alıntı — > ", new TextBlock { Text = ">" }, OnQuote));
        buttons.Children.Add(SeparatorLine());

        buttons.Children.Add(FormatButton("Bağlantı — [metin](url)  (Ctrl+K)", new TextBlock { Text = "Bağlantı" }, OnLink));
        buttons.Children.Add(FormatButton("Görsel — ![alt](url)", new TextBlock { Text = "Görsel" }, OnImage));
        buttons.Children.Add(FormatButton("Kod bloğu — ```", new TextBlock { Text = "Kod bloğu" }, OnCodeBlock));
        buttons.Children.Add(FormatButton("Tablo ekle", new TextBlock { Text = "Tablo" }, OnTable));
        buttons.Children.Add(FormatButton("Yatay çizgi — ---", new TextBlock { Text = "Çizgi" }, OnHorizontalRule));

        var bar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(9, 3),
            Child = buttons
        };
        DockPanel.SetDock(bar, Dock.Top);
        Resource(bar, Border.BackgroundProperty, "AppSurface");
        Resource(bar, Border.BorderBrushProperty, "AppBorder");
        return bar;
    }

    /// <summary>
    /// Builds the find-and-replace bar as two rows stacked in one Border. The bar starts hidden and
    /// is kept in _findBar so the toggle and close handlers can show or hide it. The search box,
    /// replace box, match label and navigation buttons are stored in fields and registered by name,
    /// so the search handlers can read their text and update the label.
    /// </summary>
    private Control BuildFindBar(INameScope scope)
    {
        // The fixed glyph width of 16 matches the replace-row icon below, so the search box and
        // the replace box line up.
        var searchIcon = IconText("\uE721", 13);
        searchIcon.VerticalAlignment = VerticalAlignment.Center;
        searchIcon.Width = 16;
        Resource(searchIcon, TextBlock.ForegroundProperty, "AppMuted");

        _searchBox = Named(scope, "SearchBox", new TextBox { Width = 300, Watermark = "Ara…" });
        _searchBox.TextChanged += OnSearchTextChanged;
        _searchBox.KeyDown += OnSearchKeyDown;

        // MinWidth 64 reserves room for the match text, so the buttons after it do not shift
        // sideways as the label grows from empty.
        _matchLabel = Named(scope, "MatchLabel", new TextBlock
        {
            Text = "",
            MinWidth = 64,
            VerticalAlignment = VerticalAlignment.Center
        });
        Resource(_matchLabel, TextBlock.ForegroundProperty, "AppMuted");

        // The tooltips name Enter, Shift+Enter and Esc, but these buttons themselves only route
        // clicks to OnFindPrev, OnFindNext and OnCloseFind.
        PrevButton = Named(scope, "PrevButton", SmallIconButton("\uE70E", "Önceki (Shift+Enter)"));
        PrevButton.Click += OnFindPrev;

        NextButton = Named(scope, "NextButton", SmallIconButton("\uE70D", "Sonraki (Enter)"));
        NextButton.Click += OnFindNext;

        CloseFindButton = Named(scope, "CloseFindButton", SmallIconButton("\uE711", "Kapat (Esc)"));
        CloseFindButton.Click += OnCloseFind;

        var searchRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { searchIcon, _searchBox, _matchLabel, PrevButton, NextButton, CloseFindButton }
        };

        var replaceIcon = IconText("\uE8AB", 13);
        replaceIcon.VerticalAlignment = VerticalAlignment.Center;
        replaceIcon.Width = 16;
        Resource(replaceIcon, TextBlock.ForegroundProperty, "AppMuted");
        ToolTip.SetTip(replaceIcon, "Değiştir");

        _replaceBox = Named(scope, "ReplaceBox", new TextBox { Width = 300, Watermark = "Değiştir…" });
        // The replace box has its own KeyDown handler, separate from the search box's.
        _replaceBox.KeyDown += OnReplaceKeyDown;

        // Replace and replace-all use text labels instead of glyphs, keep the tool style, and
        // route clicks to handlers rather than commands.
        var replaceButton = new Button { Content = new TextBlock { Text = "Değiştir", FontSize = 12 } };
        replaceButton.Classes.Add("tool");
        replaceButton.Click += OnReplace;
        ToolTip.SetTip(replaceButton, "Bu eşleşmeyi değiştir");

        var replaceAllButton = new Button { Content = new TextBlock { Text = "Tümü", FontSize = 12 } };
        replaceAllButton.Classes.Add("tool");
        replaceAllButton.Click += OnReplaceAll;
        ToolTip.SetTip(replaceAllButton, "Tümünü değiştir");

        var replaceRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { replaceIcon, _replaceBox, replaceButton, replaceAllButton }
        };

        // Docked Top and added after the format bar, so when shown it pushes the panes down
        // instead of covering them; while hidden it takes no space in the DockPanel.
        _findBar = Named(scope, "FindBar", new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 7),
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { searchRow, replaceRow }
            }
        });
        DockPanel.SetDock(_findBar, Dock.Top);
        Resource(_findBar, Border.BackgroundProperty, "AppSurfaceAlt");
        Resource(_findBar, Border.BorderBrushProperty, "AppBorder");
        return _findBar;
    }

    /// <summary>
    /// Builds the bottom status bar. A dot and the bound StatusText sit on the left, and the same
    /// Title shown in the window caption sits on the right, both sharing one Grid cell and split by
    /// alignment. Its only border is on top, separating it from the panes.
    /// </summary>
    private Control BuildStatusBar()
    {
        // The status text, dot and title use literal colours rather than resources, so they look
        // the same in both themes.
        var statusText = new TextBlock
        {
            Foreground = Hex("#5A6068"),
            VerticalAlignment = VerticalAlignment.Center
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));

        var statusLeft = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = Hex("#34A853"),
                    VerticalAlignment = VerticalAlignment.Center
                },
                statusText
            }
        };

        var titleText = new TextBlock
        {
            Foreground = Hex("#9AA0A6"),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));

        var bar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(14, 6),
            Child = new Grid { Children = { statusLeft, titleText } }
        };
        DockPanel.SetDock(bar, Dock.Bottom);
        Resource(bar, Border.BackgroundProperty, "AppSurface");
        Resource(bar, Border.BorderBrushProperty, "AppBorder");
        return bar;
    }

    /// <summary>
    /// Builds the editor and preview side by side in a three-column Grid. The two star columns
    /// share the width equally at first, and the Auto middle column holds a 6-wide GridSplitter
    /// that resizes them. Each side is a DockPanel with a header docked Top and a framed body
    /// filling the rest.
    /// </summary>
    private Control BuildPanes(INameScope scope)
    {
        var panes = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };

        // Word wrap is on and the horizontal scroll bar is disabled, so long Markdown lines wrap
        // at the pane edge instead of scrolling sideways. The transparent background lets the
        // frame's AppSurface colour show through.
        _editor = Named(scope, "Editor", new TextEditor
        {
            FontFamily = new FontFamily("Cascadia Code, Consolas, Menlo, monospace"),
            FontSize = 13.5,
            WordWrap = true,
            ShowLineNumbers = false,
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(16, 14)
        });

        // The frame supplies the rounded corners, border and shadow around the editor, with
        // resource-bound colours that follow the theme.
        var editorFrame = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 2 10 0 #14000000"),
            Child = _editor
        };
        Resource(editorFrame, Border.BackgroundProperty, "AppSurface");
        Resource(editorFrame, Border.BorderBrushProperty, "AppBorder");

        var editorPane = new DockPanel
        {
            Margin = new Thickness(12, 12, 6, 12),
            Children = { PanelHeader("\uE70F", "MARKDOWN"), editorFrame }
        };
        Grid.SetColumn(editorPane, 0);
        panes.Children.Add(editorPane);

        var splitter = new GridSplitter
        {
            Width = 6,
            Background = Brushes.Transparent,
            ResizeDirection = GridResizeDirection.Columns
        };
        Grid.SetColumn(splitter, 1);
        panes.Children.Add(splitter);

        _preview = Named(scope, "Preview", new MarkdownScrollViewer());
        // The preview is bound to PreviewMarkdown, which the view model refreshes 350 ms after the
        // last edit, with footnote references already turned into superscripts.
        _preview.Bind(MarkdownScrollViewer.MarkdownProperty, new Binding("PreviewMarkdown"));
        // The style name selects the Markdown.Avalonia style set called GithubLike. Enabling
        // selection lets preview text be selected and copied.
        _preview.MarkdownStyleName = "GithubLike";
        _preview.SelectionEnabled = true;
        _preview.Margin = new Thickness(30, 24, 24, 24);
        // Added to the preview's own Styles, so it only reaches rendered code blocks there:
        // TextBlocks with the CodeBlock class inside Borders with that class. It sets a monospace
        // family, size 11 and no wrapping, so code lines keep their layout instead of breaking at
        // the page edge.
        _preview.Styles.Add(new Style(x => x.OfType<Border>().Class("CodeBlock").Descendant().OfType<TextBlock>().Class("CodeBlock"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new FontFamily("Cascadia Mono,Consolas,Courier New,monospace")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap),
                new Setter(TextBlock.FontSizeProperty, 11d)
            }
        });

        // The page stays white in both themes, so the preview always reads like paper, and its text
        // keeps the light variant's dark colours; only the desk around it follows the AppDesk
        // resource.
        var page = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(22, 18),
            BorderBrush = Hex("#E2E4E8"),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 6 22 0 #22000000"),
            Child = new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Light, Child = _preview }
        };

        // The desk's corner radius of 10 matches the editor frame's, so both panes share the same
        // outline.
        var desk = new Border
        {
            CornerRadius = new CornerRadius(10),
            Child = page
        };
        Resource(desk, Border.BackgroundProperty, "AppDesk");

        // The margins mirror the editor pane's: 6 on the splitter side and 12 elsewhere. Together
        // with the 6-wide splitter, that puts the two panes 6 + 6 + 6 = 18 apart.
        var previewPane = new DockPanel
        {
            Margin = new Thickness(6, 12, 12, 12),
            Children = { PanelHeader("\uE890", "ÖNİZLEME"), desk }
        };
        Grid.SetColumn(previewPane, 2);
        panes.Children.Add(previewPane);

        return panes;
    }

    /// <summary>
    /// Builds a pane caption from a 12-size glyph and a panelHeader label, docked Top. It must be
    /// added before the pane body, because the DockPanel's last child fills the remaining space.
    /// </summary>
    private static Control PanelHeader(string glyph, string text)
    {
        var icon = IconText(glyph, 12);
        Resource(icon, TextBlock.ForegroundProperty, "AppMuted");

        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add("panelHeader");

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Margin = new Thickness(4, 0, 0, 8),
            Children = { icon, label }
        };
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }

    /// <summary>
    /// Builds a button with a glyph and a text label side by side, then adds the style class and
    /// tooltip. A null iconForeground leaves the glyph inheriting the button's foreground; a brush
    /// sets it locally on the glyph only, leaving the label unchanged.
    /// </summary>
    private static Button IconButton(string cssClass, string glyph, string text, string tip, IBrush? iconForeground = null)
    {
        var icon = IconText(glyph);
        if (iconForeground != null)
            icon.Foreground = iconForeground;

        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    icon,
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        button.Classes.Add(cssClass);
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Glyph-only variant used in the find bar: a 13-size icon with the tool class and a tooltip.
    /// </summary>
    private static Button SmallIconButton(string glyph, string tip)
    {
        var button = new Button { Content = IconText(glyph, 13) };
        button.Classes.Add("tool");
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Creates a fmt-class button around the prepared label, subscribes the click handler and
    /// stores tag in Tag. Because tag defaults to null, only the heading buttons carry a value.
    /// </summary>
    private static Button FormatButton(string tip, TextBlock label, EventHandler<RoutedEventArgs> click, string? tag = null)
    {
        var button = new Button { Content = label, Tag = tag };
        button.Classes.Add("fmt");
        button.Click += click;
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// A null fontSize keeps the 15 set by the icon style. A value is set locally and overrides it,
    /// as with 12 for pane headers and 13 in the find bar.
    /// </summary>
    private static TextBlock IconText(string glyph, double? fontSize = null)
    {
        var icon = new TextBlock { Text = glyph };
        icon.Classes.Add("icon");
        if (fontSize.HasValue)
            icon.FontSize = fontSize.Value;
        return icon;
    }

    /// <summary>
    /// Returns a bare Border whose size, colour and margin all come from the sep style.
    /// </summary>
    private static Border SeparatorLine()
    {
        var line = new Border();
        line.Classes.Add("sep");
        return line;
    }

    /// <summary>
    /// Unlike SeparatorLine, this sets width and margin locally and sets no height. Inside the
    /// horizontal toolbar StackPanel it therefore stretches to the row's height.
    /// </summary>
    private static Border VerticalDivider()
    {
        var divider = new Border
        {
            Width = 1,
            Margin = new Thickness(5, 3)
        };
        Resource(divider, Border.BackgroundProperty, "AppBorder");
        return divider;
    }

    /// <summary>
    /// Makes a style for one button class in one state, such as tool with :pointerover. The
    /// selector goes through the button's template to its ContentPresenter and sets the presenter's
    /// background. The background can be a brush or a DynamicResourceExtension, since a Setter
    /// accepts either.
    /// </summary>
    private static Style PresenterStyle(string cssClass, string pseudoClass, object background)
    {
        return new Style(x => x.OfType<Button>().Class(cssClass).Class(pseudoClass).Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, background)
            }
        };
    }

    /// <summary>
    /// Sets the element's Name, registers it in the scope under that name and returns it, so
    /// construction and field assignment fit in one expression. Registering the same name twice in
    /// one scope throws, so each name passed here must be unique.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        scope.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds the property through a DynamicResourceExtension. The key is looked up from the
    /// target's place in the tree and re-resolved when the resource changes, such as on a theme
    /// switch, rather than read once at call time.
    /// </summary>
    private static void Resource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// Parses a hex colour string into an immutable solid brush. Color.Parse throws on a string it
    /// cannot read, so a bad literal fails as soon as the layout is built.
    /// </summary>
    private static IBrush Hex(string color) => new ImmutableSolidColorBrush(Color.Parse(color));
}

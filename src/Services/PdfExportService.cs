/*
 * Turns Markdown text into an A4 PDF file. It parses the text with Markdig, walks the block tree
 * into a single MigraDoc section, renders it with PdfSharpCore, and hands the save step to a
 * temp-file helper. Block rendering (RenderBlock and its helpers) adds paragraphs and tables to a
 * DocumentElements container. Inline rendering (AddInlines) then fills each paragraph with
 * formatted runs, carrying an immutable InlineStyle down the inline tree. Fonts come from a
 * process-wide resolver that reads TrueType files from the Windows Fonts folder, and it is
 * installed before any rendering. Named styles are created per document before any element refers
 * to them.
 */
using Markdig;
using Markdig.Extensions.Abbreviations;
using Markdig.Extensions.DefinitionLists;
using Markdig.Extensions.Figures;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Extensions.Tables;
using Markdig.Syntax.Inlines;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using System.Text;

namespace MarkdownPreview.Services;

/// <summary>
/// Markdown metnini Markdig modeli üzerinden PDF'e dönüştürür.
/// Mermaid blokları kod olarak, görseller metin olarak korunur.
/// </summary>
public sealed class PdfExportService : IPdfExportService
{
    private static readonly Color HeadingColor = Rgb(47, 84, 150);
    private static readonly Color LinkColor = Rgb(5, 99, 193);
    private static readonly Color GrayColor = Rgb(119, 119, 119);
    private static readonly Color QuoteColor = Rgb(85, 85, 85);
    private static readonly Color BorderColor = Rgb(191, 191, 191);

    /// <summary>
    /// Process-wide flag, so the global font resolver is assigned at most once across every Export
    /// call.
    /// </summary>
    private static bool _fontsConfigured;


    /// <summary>
    /// Each call builds a fresh pipeline, document and renderer. The only state carried between
    /// calls is the font resolver.
    /// </summary>
    public void Export(string markdown, string outputPath)
    {
        // The resolver must be in place before the renderer lays out any text, because
        // PdfSharpCore asks it for every face it measures or embeds.
        ConfigureFonts();

        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        // A null input is treated as empty text. The result of FootnotePreview.Transform, not the
        // raw input, is what gets parsed.
        var source = FootnotePreview.Transform(markdown ?? string.Empty);
        var ast = Markdig.Markdown.Parse(source, pipeline);

        var document = new Document();
        DefineStyles(document);

        var section = document.AddSection();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.TopMargin = "2cm";
        section.PageSetup.BottomMargin = "2cm";
        section.PageSetup.LeftMargin = "2cm";
        section.PageSetup.RightMargin = "2cm";

        // Only top-level blocks are visited here. Nesting is handled by RenderBlock recursing into
        // the same section element list.
        foreach (var block in ast)
            RenderBlock(block, section.Elements);

        // The unicode flag makes the renderer encode text as Unicode, so characters outside the
        // basic Latin range, such as the bullet and checkbox glyphs added later, are written
        // correctly.
        var renderer = new PdfDocumentRenderer(unicode: true) { Document = document };
        renderer.RenderDocument();

        // The output path and a save delegate are passed to the helper, which decides where the
        // bytes are written first.
        ExportHelpers.WriteViaTempFile(outputPath, path => renderer.PdfDocument.Save(path));
    }

    private static void ConfigureFonts()
    {
        if (_fontsConfigured)
            return;

        // GlobalFontSettings is static, so this resolver serves every PdfSharpCore document in the
        // process, not just this one.
        GlobalFontSettings.FontResolver = new WindowsFontResolver();
        _fontsConfigured = true;
    }

    /// <summary>Sistem Arial ve Consolas yazı tipleri (Fonts klasöründeki .ttf dosyaları).</summary>
    private sealed class WindowsFontResolver : IFontResolver
    {
        /// <summary>
        /// Used when a requested family is unknown. ResolveTypeface also maps every family other
        /// than Consolas to Arial faces.
        /// </summary>
        public string DefaultFontName => "Arial";

        /// <summary>
        /// Picks one of four faces per family from the bold and italic flags. Any family name other
        /// than Consolas, compared case-insensitively, falls through to the Arial set.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            string face;
            if (familyName.Equals("Consolas", StringComparison.OrdinalIgnoreCase))
            {
                face = isBold ? (isItalic ? "consolaz" : "consolab") : (isItalic ? "consolai" : "consola");
            }
            else
            {
                face = isBold ? (isItalic ? "arialbi" : "arialbd") : (isItalic ? "ariali" : "arial");
            }

            return new FontResolverInfo(face);
        }

        /// <summary>
        /// The face name from ResolveTypeface is used directly as a file name in the system Fonts
        /// folder. A missing file yields null instead of an exception.
        /// </summary>
        public byte[]? GetFont(string faceName)
        {
            var path = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName + ".ttf");
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
        }
    }

    /// <summary>Her belge için baştan üretilen stiller (sistem yazı tipleri).</summary>
    private static void DefineStyles(Document doc)
    {
        // Heading1 to Heading6 and Normal already exist in a new MigraDoc document, so they are
        // adjusted in place, while CodeBlock and Quote are added based on Normal and inherit its
        // font, size and multiple line spacing.
        var normal = doc.Styles["Normal"]!;
        normal.Font.Name = "Arial";
        normal.Font.Size = 10.5;
        normal.ParagraphFormat.SpaceAfter = "6pt";
        normal.ParagraphFormat.LineSpacingRule = LineSpacingRule.Multiple;
        normal.ParagraphFormat.LineSpacing = 1.2;

        // Indexed by level minus one, so the array must keep exactly six entries for the loop
        // below.
        double[] headingSizes = { 18, 15, 13, 12, 11, 10.5 };
        for (int level = 1; level <= 6; level++)
        {
            var heading = doc.Styles[$"Heading{level}"]!;
            heading.Font.Bold = true;
            heading.Font.Color = HeadingColor;
            heading.Font.Size = headingSizes[level - 1];
            heading.ParagraphFormat.SpaceBefore = "10pt";
            heading.ParagraphFormat.SpaceAfter = "4pt";
            heading.ParagraphFormat.KeepWithNext = true;
        }

        // Inherits the Multiple line-spacing rule from Normal, so the 1.1 below is a factor rather
        // than a point value.
        var code = doc.Styles.AddStyle("CodeBlock", "Normal");
        code.Font.Name = "Consolas";
        code.Font.Size = 9;
        code.ParagraphFormat.LineSpacing = 1.1;
        code.ParagraphFormat.SpaceBefore = "6pt";
        code.ParagraphFormat.SpaceAfter = "6pt";
        code.ParagraphFormat.LeftIndent = "4pt";
        code.ParagraphFormat.Shading.Color = Rgb(246, 248, 250);
        code.ParagraphFormat.Borders.Color = Rgb(221, 221, 221);
        code.ParagraphFormat.Borders.Width = 0.5;
        code.ParagraphFormat.Borders.Distance = "3pt";

        // The left border, its 6pt distance and the 12pt indent together draw a vertical bar
        // beside quoted text.
        var quote = doc.Styles.AddStyle("Quote", "Normal");
        quote.Font.Italic = true;
        quote.Font.Color = QuoteColor;
        quote.ParagraphFormat.LeftIndent = "12pt";
        quote.ParagraphFormat.Borders.Left.Width = 2;
        quote.ParagraphFormat.Borders.Left.Color = Rgb(204, 204, 204);
        quote.ParagraphFormat.Borders.DistanceFromLeft = "6pt";
    }

    /// <summary>
    /// Dispatches one Markdig block to its renderer. The inQuote flag travels down so nested
    /// paragraphs, lists and terms pick up the Quote style. Leaf blocks that match no case add
    /// nothing to the output.
    /// </summary>
    private void RenderBlock(Block block, DocumentElements container, bool inQuote = false)
    {
        switch (block)
        {
            case HeadingBlock heading:
                RenderHeading(heading, container);
                break;
            case ParagraphBlock paragraph:
                RenderParagraph(paragraph, container, inQuote);
                break;
            case ListBlock list:
                RenderList(list, container, inQuote, 0);
                break;
            case QuoteBlock quote:
                // A quote does not create its own container. Its children go into the same element
                // list and differ only by style.
                foreach (var quoteBlock in quote)
                    RenderBlock(quoteBlock, container, inQuote: true);
                break;
            case Table table:
                RenderTable(table, container);
                break;
            case FencedCodeBlock code:
                RenderCode(code, container);
                break;
            // FencedCodeBlock derives from CodeBlock, and both cases go to the same renderer, so
            // fenced and indented code look the same.
            case CodeBlock code:
                RenderCode(code, container);
                break;
            case ThematicBreakBlock:
                RenderThematicBreak(container);
                break;
            case HtmlBlock:
                // Ham HTML PDF'e aktarılmaz.
                break;
            // Case order matters: QuoteBlock, ListBlock, Table and DefinitionItem are all
            // ContainerBlocks and must be matched before the general ContainerBlock case at the
            // end, or they would be flattened without their special handling.
            case DefinitionTerm term:
                var termParagraph = container.AddParagraph();
                // Keeps the term on the same page as the definition paragraph that follows.
                termParagraph.Format.KeepWithNext = true;
                termParagraph.Format.SpaceAfter = "2pt";
                if (inQuote)
                    termParagraph.Style = "Quote";
                if (term.Inline is { } termInline)
                    AddInlines(termParagraph, termInline, new InlineStyle { Bold = true });
                break;
            case DefinitionItem definition:
                foreach (var definitionBlock in definition)
                {
                    // Outside a quote, definition paragraphs get a plain 12pt indent. Inside a
                    // quote they go back through RenderBlock, so they take the Quote style instead
                    // of the indent.
                    if (definitionBlock is ParagraphBlock definitionParagraph && !inQuote)
                    {
                        var paragraph = container.AddParagraph();
                        paragraph.Format.LeftIndent = "12pt";
                        if (definitionParagraph.Inline is { } definitionInline)
                            AddInlines(paragraph, definitionInline, default);
                    }
                    else
                    {
                        RenderBlock(definitionBlock, container, inQuote);
                    }
                }
                break;
            // Figure captions are rendered as an italic paragraph in the quote colour, after
            // whatever figure content came before them.
            case FigureCaption caption:
                var captionParagraph = container.AddParagraph();
                if (caption.Inline is { } captionInline)
                    AddInlines(captionParagraph, captionInline, new InlineStyle { Italic = true, Color = QuoteColor });
                break;
            // Catch-all for the remaining containers, such as definition lists and figures, whose
            // children are rendered in order into the same element list.
            case ContainerBlock children:
                foreach (var child in children)
                    RenderBlock(child, container, inQuote);
                break;
        }
    }

    private void RenderHeading(HeadingBlock heading, DocumentElements container)
    {
        var paragraph = container.AddParagraph();
        // Clamped so that the style name always matches one of the six heading styles created in
        // DefineStyles.
        int level = Math.Clamp(heading.Level, 1, 6);
        paragraph.Style = "Heading" + level;
        if (heading.Inline is { } inline)
            AddInlines(paragraph, inline, default);
    }

    private void RenderParagraph(
        ParagraphBlock block,
        DocumentElements container,
        bool inQuote,
        string? marker = null,
        int level = 0,
        bool listItem = false)
    {
        // Shared by plain paragraphs and list items. Only list items get the hanging indent and
        // the marker text added before their inline content.
        var paragraph = container.AddParagraph();
        if (inQuote)
            paragraph.Style = "Quote";
        if (listItem)
        {
            // This makes a hanging indent. The text sits 16pt deeper for each nesting level, and
            // the negative first-line indent pulls the marker 12pt back to the left. For example,
            // level 1 gives a 32pt left indent with the marker at 20pt. A paragraph with no marker
            // is not pulled back, so it starts under the item's text.
            paragraph.Format.LeftIndent = Unit.FromPoint(16 * (level + 1));
            paragraph.Format.FirstLineIndent = Unit.FromPoint(string.IsNullOrEmpty(marker) ? 0 : -12);
            paragraph.Format.SpaceAfter = "3pt";
            if (!string.IsNullOrEmpty(marker))
                paragraph.AddText(marker);
        }

        if (block.Inline is { } inline)
            AddInlines(paragraph, inline, default);
    }

    /// <summary>
    /// Nested lists are written into the same flat element list at one deeper level, so nesting
    /// shows only as a larger indent. Numbering restarts from the nested list's own start value.
    /// </summary>
    private void RenderList(ListBlock list, DocumentElements container, bool inQuote, int level)
    {
        // For example, a list beginning "3." continues 3, 4, 5. A bullet list has no start value
        // and gets 1, which is never used.
        int counter = ParseStart(list.OrderedStart);
        foreach (var blockObject in list)
        {
            if (blockObject is not ListItemBlock item)
                continue;

            bool firstParagraph = true;
            foreach (var block in item)
            {
                // A nested list does not reset firstParagraph, so a paragraph after it in the same
                // item still gets no marker if the item already had one.
                if (block is ListBlock nested)
                {
                    RenderList(nested, container, inQuote, level + 1);
                    continue;
                }

                if (block is ParagraphBlock paragraph)
                {
                    // Only the first paragraph of an item gets the number or bullet. Later
                    // paragraphs keep the same left indent without a marker, so they line up
                    // under the item's text.
                    string marker = !firstParagraph
                        ? string.Empty
                        : list.IsOrdered ? $"{counter}.  " : "•  ";
                    RenderParagraph(paragraph, container, inQuote, marker, level, listItem: true);
                    firstParagraph = false;
                    continue;
                }

                // Any other block in an item, such as code or a quote, is rendered without list
                // indentation and also uses up the marker.
                RenderBlock(block, container, inQuote);
                firstParagraph = false;
            }

            // The counter advances once per list item, not per paragraph, so multi-paragraph items
            // keep consecutive numbers.
            if (list.IsOrdered)
                counter++;
        }
    }

    /// <summary>
    /// The whole block becomes one paragraph with line breaks, so the shading and border of the
    /// CodeBlock style wrap all lines as a single box.
    /// </summary>
    private static void RenderCode(LeafBlock code, DocumentElements container)
    {
        var paragraph = container.AddParagraph();
        paragraph.Style = "CodeBlock";
        // CRLF is normalised first so Windows text splits cleanly, and trailing newlines are
        // trimmed to avoid a blank last line. For example, "a\r\nb\n" becomes ["a", "b"]. An empty
        // block gives one empty line.
        var lines = code.Lines.ToString().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
                paragraph.AddLineBreak();
            paragraph.AddText(lines[i]);
        }
    }

    private static void RenderThematicBreak(DocumentElements container)
    {
        var paragraph = container.AddParagraph();
        paragraph.Format.SpaceBefore = "6pt";
        paragraph.Format.SpaceAfter = "6pt";
        // A 1pt font with exactly 1pt line spacing shrinks the paragraph to a thin strip, so only
        // its bottom border shows as a rule between the 6pt spaces.
        paragraph.Format.Font.Size = 1;
        paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
        paragraph.Format.LineSpacing = Unit.FromPoint(1);
        paragraph.Format.Borders.Bottom.Width = 0.75;
        paragraph.Format.Borders.Bottom.Color = Rgb(187, 187, 187);
        // A single non-breaking space gives the 1pt line some text to carry.
        paragraph.AddText("\u00A0");
    }

    private void RenderTable(Table table, DocumentElements container)
    {
        // The first pass finds the widest row, so that ragged Markdown rows all fit one column
        // set. Shorter rows simply leave trailing cells empty.
        int columnCount = 0;
        foreach (var rowObject in table)
        {
            if (rowObject is TableRow row)
            {
                int count = 0;
                foreach (var cell in row)
                    count++;
                columnCount = Math.Max(columnCount, count);
            }
        }

        // A table with no cells in any row adds nothing at all.
        if (columnCount == 0)
            return;

        var pdfTable = container.AddTable();
        pdfTable.Borders.Width = 0.5;
        pdfTable.Borders.Color = BorderColor;

        // Splits 17cm evenly, which is the A4 width of 21cm less the 2cm left and right margins.
        // For example, 4 columns gives 4.25cm each.
        double columnWidth = 17.0 / columnCount;
        for (int i = 0; i < columnCount; i++)
            pdfTable.AddColumn(Unit.FromCentimeter(columnWidth));

        foreach (var rowObject in table)
        {
            if (rowObject is not TableRow row)
                continue;

            var pdfRow = pdfTable.AddRow();
            if (row.IsHeader)
                pdfRow.Shading.Color = Rgb(242, 242, 242);

            int cellIndex = 0;
            foreach (var cellObject in row)
            {
                // Cells beyond the computed column count are skipped, and the index only advances
                // for real TableCell objects.
                if (cellObject is not TableCell cell || cellIndex >= columnCount)
                    continue;

                var pdfCell = pdfRow.Cells[cellIndex];
                foreach (var cellBlock in cell)
                {
                    if (cellBlock is ParagraphBlock paragraph)
                    {
                        var p = pdfCell.AddParagraph();
                        p.Format.SpaceAfter = "2pt";
                        if (paragraph.Inline is { } inline)
                            AddInlines(p, inline, new InlineStyle { Bold = row.IsHeader });
                        continue;
                    }

                    // Non-paragraph content in a cell is rendered into the cell's own element
                    // list, without quote styling.
                    RenderBlock(cellBlock, pdfCell.Elements);
                }
                cellIndex++;
            }
        }

        // The empty Normal paragraph puts its spacing between the table and whatever follows.
        container.AddParagraph();
    }

    // ------------------------------------------------------------------
    // Satır içi biçimlendirme: MigraDoc FormattedText parçaları
    // ------------------------------------------------------------------

    private readonly record struct InlineStyle
    {
        /// <summary>
        /// All flags default to false, so default(InlineStyle) means plain text in the paragraph's
        /// own colour.
        /// </summary>
        public bool Bold { get; init; }
        public bool Italic { get; init; }
        public bool Code { get; init; }
        public bool Underline { get; init; }
        public bool Superscript { get; init; }
        public bool Subscript { get; init; }
        /// <summary>
        /// Null keeps the colour the run inherits from its paragraph style, such as the quote or
        /// heading colour.
        /// </summary>
        public Color? Color { get; init; }
    }

    /// <summary>
    /// Walks the inline tree in order, appending runs to one paragraph. Each nested container gets
    /// a derived copy of the style, so formatting applies only inside it.
    /// </summary>
    private void AddInlines(Paragraph paragraph, ContainerInline container, InlineStyle style)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    AddRun(paragraph, literal.Content.ToString(), style);
                    break;
                case EmphasisInline emphasis:
                    AddInlines(paragraph, emphasis, ApplyEmphasis(style, emphasis));
                    break;
                case CodeInline code:
                    AddRun(paragraph, code.Content, style with { Code = true, Color = Rgb(176, 48, 96) });
                    break;
                // Images are matched before plain links because both are LinkInline. The image is
                // shown as a grey italic placeholder that contains its URL.
                case LinkInline { IsImage: true } image:
                    AddRun(paragraph, $"[görsel: {image.Url}]", style with { Italic = true, Color = GrayColor });
                    break;
                // The link label is flattened to plain text, so emphasis inside a link label is
                // dropped and the link becomes a single run.
                case LinkInline link:
                    string linkText = GetPlainText(link);
                    AddHyperlink(paragraph, link.Url, linkText, style);
                    break;
                // Email autolinks get a mailto: target while the visible text stays the bare
                // address.
                case AutolinkInline autolink:
                    AddHyperlink(
                        paragraph,
                        autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url,
                        autolink.Url,
                        style);
                    break;
                case HtmlEntityInline entity:
                    // Uses the decoded character, so for example "&amp;" appears as "&".
                    AddRun(paragraph, entity.Transcoded.ToString(), style);
                    break;
                case MathInline math:
                    AddRun(paragraph, math.Content.ToString(), style with { Code = true });
                    break;
                case AbbreviationInline abbreviation:
                    AddRun(paragraph, abbreviation.Abbreviation.Label ?? string.Empty, style);
                    break;
                case LineBreakInline lineBreak:
                    // A hard break starts a new line inside the same paragraph. A soft break
                    // becomes a space, as text wrapping would show it.
                    if (lineBreak.IsHard)
                        paragraph.AddLineBreak();
                    else
                        AddRun(paragraph, " ", style);
                    break;
                case HtmlInline:
                    // Ham HTML atlanır.
                    break;
                case TaskList task:
                    // Task list checkboxes become a filled or empty square glyph placed ahead of
                    // the item text.
                    AddRun(paragraph, task.Checked ? "■ " : "□ ", style);
                    break;
                // Catch-all for other inline containers. It must stay last, because EmphasisInline
                // and LinkInline are ContainerInlines too and are handled above.
                case ContainerInline nested:
                    AddInlines(paragraph, nested, style);
                    break;
            }
        }
    }

    /// <summary>
    /// Derives the style for an emphasis span from its delimiter character and count. For example,
    /// **x** gives bold, ***x*** gives bold and italic, ~x~ gives subscript, while ~~x~~ and ==x==
    /// leave the style unchanged.
    /// </summary>
    private static InlineStyle ApplyEmphasis(InlineStyle style, EmphasisInline emphasis)
    {
        char delimiter = emphasis.DelimiterChar;
        int count = emphasis.DelimiterCount;

        // Superscript and subscript each clear the other, so an inner span overrides an outer one
        // instead of combining with it.
        return delimiter switch
        {
            '~' when count == 1 => style with { Subscript = true, Superscript = false },
            '~' => style,
            '^' => style with { Superscript = true, Subscript = false },
            '+' => style with { Underline = true },
            '=' => style,
            '"' => style with { Italic = true },
            _ => count >= 3
                ? style with { Bold = true, Italic = true }
                : count == 2 ? style with { Bold = true } : style with { Italic = true }
        };
    }

    /// <summary>
    /// Only sets properties whose flags are on, so anything the style leaves off is inherited from
    /// the paragraph style.
    /// </summary>
    private static void AddRun(Paragraph paragraph, string text, InlineStyle style)
    {
        var run = paragraph.AddFormattedText(text);
        if (style.Bold)
            run.Bold = true;
        if (style.Italic)
            run.Italic = true;
        if (style.Underline)
            run.Underline = Underline.Single;
        // If both flags were set, superscript wins, since the two are applied as alternatives.
        if (style.Superscript)
            run.Superscript = true;
        else if (style.Subscript)
            run.Subscript = true;
        if (style.Code)
            run.Font.Name = "Consolas";
        if (style.Color is { } color)
            run.Color = color;
    }

    /// <summary>
    /// Chooses between a real hyperlink, link-styled plain text and plain text, based on how the
    /// trimmed URL is classified.
    /// </summary>
    private static void AddHyperlink(Paragraph paragraph, string? url, string text, InlineStyle style)
    {
        url = url?.Trim();
        // A link with an empty label shows its URL instead, so it never disappears from the page.
        if (string.IsNullOrEmpty(text))
            text = url ?? string.Empty;

        switch (ExportHelpers.ClassifyLink(url))
        {
            // Web links use fixed link colour and underline on a fresh run, so bold or italic from
            // the surrounding style is not applied.
            case ExportHelpers.LinkKind.Web:
                var link = paragraph.AddHyperlink(url!, HyperlinkType.Web);
                var run = link.AddFormattedText(text);
                run.Color = LinkColor;
                run.Underline = Underline.Single;
                break;
            // Relative targets have no usable destination in the PDF, so they only look like links
            // and keep the surrounding formatting.
            case ExportHelpers.LinkKind.Relative:
                AddRun(paragraph, text, style with { Color = LinkColor, Underline = true });
                break;
            default:
                AddRun(paragraph, text, style);
                break;
        }
    }

    /// <summary>
    /// Collects only literal and code text. Other inline kinds such as line breaks, entities or
    /// images add nothing to the result.
    /// </summary>
    private static string GetPlainText(ContainerInline container)
    {
        var sb = new StringBuilder();
        Collect(container, sb);
        return sb.ToString();
    }

    private static void Collect(ContainerInline container, StringBuilder sb)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    sb.Append(literal.Content.ToString());
                    break;
                case CodeInline code:
                    sb.Append(code.Content);
                    break;
                case ContainerInline nested:
                    Collect(nested, sb);
                    break;
            }
        }
    }

    /// <summary>
    /// Falls back to 1 when the start is null or not a number.
    /// </summary>
    private static int ParseStart(string? orderedStart)
        => int.TryParse(orderedStart, out var value) ? value : 1;

    /// <summary>
    /// Each component is cast to byte, so callers pass values in the 0 to 255 range.
    /// </summary>
    private static Color Rgb(int r, int g, int b) => new Color((byte)r, (byte)g, (byte)b);
}

/*
 * Turns Markdown text into a Word .docx package by parsing it with Markdig and building
 * WordprocessingML elements directly from the syntax tree. Export parses the text, and Write
 * creates the package, adds the numbering definitions and the footnotes part, and then walks the
 * top-level blocks through RenderBlock. Block renderers build paragraphs and tables, and
 * RenderInlines turns inline trees into runs, carrying formatting down as an immutable RunStyle
 * until MakeRun writes it out as run properties. The fields hold per-document state: the main
 * part, the part that owns hyperlink relationships, the numbering root, the next numbering id and
 * the set of footnotes already referenced. Write resets these fields, and they are not locked, so
 * two exports on one instance must not run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using Markdig.Extensions.Abbreviations;
using Markdig.Extensions.DefinitionLists;
using Markdig.Extensions.Figures;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Mathematics;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Helpers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace MarkdownPreview.Services;

/// <summary>
/// Native Open XML (.docx) exporter. Builds Word parts directly — styled runs, real
/// headings, nested numbering lists, tables, footnotes, block quotes with borders and
/// shading, hyperlinks.
/// </summary>
public sealed class DocxExportService : IDocxExportService
{
    /// <summary>
    /// Set by Write; BuildNumbering and BuildFootnotes dereference it with '!', so they may only
    /// run after Write has assigned it.
    /// </summary>
    private MainDocumentPart? _mainPart;
    /// <summary>
    /// Part that receives external hyperlink relationships. Relationship ids are scoped to a part,
    /// so while footnote bodies render this points at the footnotes part, and then it is set back
    /// to the main part.
    /// </summary>
    private OpenXmlPartContainer? _hyperlinkOwner;
    /// <summary>
    /// The same object is assigned to the numbering part, so instances added later by
    /// NewOrderedNumId land in the saved XML.
    /// </summary>
    private DocumentFormat.OpenXml.Wordprocessing.Numbering? _numbering;
    /// <summary>
    /// Next free w:num id. It starts at 1, the bullet instance takes 1, and each ordered list takes
    /// the next value, for example 2, then 3.
    /// </summary>
    private int _nextNumId;
    /// <summary>
    /// One numbering instance is shared by every bullet list at every depth, so bullets never need
    /// restarting.
    /// </summary>
    private int _bulletNumId;
    private const int BulletAbstractId = 0;
    private const int OrderedAbstractId = 1;
    /// <summary>
    /// Levels 0 to 8 give Word's nine list levels; deeper Markdown nesting is clamped to level 8.
    /// </summary>
    private const int MaxListLevel = 8;
    /// <summary>
    /// True only while BuildFootnotes renders note bodies; RenderInlines then writes footnote links
    /// as plain superscript numbers.
    /// </summary>
    private bool _inFootnote;

    public void Export(string markdown, string outputPath)
    {
        // UseAdvancedExtensions turns on the Markdig extensions that produce the table, footnote,
        // task-list, math, abbreviation, figure and definition-list nodes handled below.
        var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
        // A null input becomes an empty document. RenderInlines later recognises
        // FootnotePreview.AdjacentSeparator when it sits between two footnote links.
        var safeMarkdown = FootnotePreview.SeparateAdjacentReferences(markdown ?? string.Empty);
        var document = Markdig.Markdown.Parse(safeMarkdown, pipeline);

        // Write renders to whatever path the helper passes into the lambda.
        ExportHelpers.WriteViaTempFile(outputPath, path => Write(document, path));
    }

    private void Write(MarkdownDocument document, string outputPath)
    {
        // The instance can be reused, so footnote tracking from a previous export must not
        // suppress references in this one.
        _emittedFootnotes.Clear();
        _inFootnote = false;
        // The using declaration disposes the package when Write returns, which closes the file.
        using var wordDocument = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = wordDocument.AddMainDocumentPart();
        _mainPart = mainPart;
        _hyperlinkOwner = mainPart;
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();

        var body = new Body();
        mainPart.Document.Append(body);

        // Order matters: numbering must exist before any list renders, because RenderList appends
        // instances to _numbering. Footnote bodies are rendered inside BuildFootnotes, before the
        // body, and they may contain lists and links too.
        BuildNumbering();
        BuildFootnotes(document);

        // Top-level blocks in source order; the FootnoteGroup among them is skipped by RenderBlock
        // because BuildFootnotes has already handled it.
        foreach (var block in document)
        {
            RenderBlock(block, body, inQuote: false);
        }

        // An empty body still gets one paragraph.
        if (!body.Elements<Paragraph>().Any() && !body.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>().Any())
        {
            // Only direct paragraph and table children count, so a document with nothing
            // renderable still saves with a valid body.
            body.Append(new Paragraph());
        }

        // A4 with inch margins, stated rather than left to whatever template
        // the part happens to inherit.
        body.Append(BuildSectionProperties());
        mainPart.Document.Save();
    }

    private void BuildNumbering()
    {
        // The part is created empty; its Numbering root is filled with the two abstract
        // definitions and the bullet instance before it is assigned.
        var part = _mainPart!.AddNewPart<NumberingDefinitionsPart>();
        _numbering = new DocumentFormat.OpenXml.Wordprocessing.Numbering();
        _numbering.Append(BuildBulletAbstract());
        _numbering.Append(BuildOrderedAbstract());

        _nextNumId = 1;

        // The bullet list always gets numId 1, because _nextNumId was just reset.
        _bulletNumId = _nextNumId++;
        _numbering.Append(
            new NumberingInstance(new AbstractNumId { Val = BulletAbstractId }) { NumberID = _bulletNumId });

        part.Numbering = _numbering;
    }

    /// <summary>
    /// A fresh <c>w:num</c> over the shared decimal abstract so each ordered list can
    /// start where its source did.
    /// </summary>
    private int NewOrderedNumId(int level, int start)
    {
        var numId = _nextNumId++;
        var instance = new NumberingInstance(new AbstractNumId { Val = OrderedAbstractId })
        {
            NumberID = numId,
        };
        instance.Append(new LevelOverride(new StartOverrideNumberingValue { Val = start })
        {
            LevelIndex = level,
        });
        _numbering!.Append(instance);
        return numId;
    }

    private static AbstractNum BuildBulletAbstract()
    {
        // HybridMultilevel with nine identical bullet levels that differ only in indentation.
        var abstractNum = new AbstractNum { AbstractNumberId = BulletAbstractId };
        abstractNum.Append(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });

        for (var depth = 0; depth <= MaxListLevel; depth++)
        {
            var level = new Level { LevelIndex = depth };
            level.Append(new StartNumberingValue { Val = 1 });
            level.Append(new NumberingFormat { Val = NumberFormatValues.Bullet });
            level.Append(new LevelText { Val = "•" });
            level.Append(new LevelJustification { Val = LevelJustificationValues.Left });
            // Indentation grows by 720 twips (half an inch) per level: level 0 has Left 720, level
            // 2 has Left 2160. Hanging 360 pulls the bullet back into the gap before the text.
            level.Append(new PreviousParagraphProperties(new Indentation
            {
                Left = (720 * (depth + 1)).ToString(),
                Hanging = "360",
            }));
            abstractNum.Append(level);
        }

        return abstractNum;
    }

    private static AbstractNum BuildOrderedAbstract()
    {
        var abstractNum = new AbstractNum { AbstractNumberId = OrderedAbstractId };
        abstractNum.Append(new MultiLevelType { Val = MultiLevelValues.HybridMultilevel });

        for (var depth = 0; depth <= MaxListLevel; depth++)
        {
            var level = new Level { LevelIndex = depth };
            level.Append(new StartNumberingValue { Val = 1 });
            level.Append(new NumberingFormat { Val = NumberFormatValues.Decimal });
            // Each level shows only its own counter: level 0 renders "%1." and level 2 renders
            // "%3.", so nested items read "1." rather than "1.2.".
            level.Append(new LevelText { Val = "%" + (depth + 1) + "." });
            level.Append(new LevelJustification { Val = LevelJustificationValues.Left });
            level.Append(new PreviousParagraphProperties(new Indentation
            {
                Left = (720 * (depth + 1)).ToString(),
                Hanging = "360",
            }));
            abstractNum.Append(level);
        }

        return abstractNum;
    }

    /// <summary>
    /// Sizes are in twips: 11906 by 16838 is A4, and 1440 twips is one inch. Header and footer sit
    /// 720 twips (half an inch) from the page edge.
    /// </summary>
    private static SectionProperties BuildSectionProperties() =>
        new(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin
            {
                Top = 1440,
                Bottom = 1440,
                Left = 1440,
                Right = 1440,
                Header = 720,
                Footer = 720,
                Gutter = 0,
            });

    /// <summary>
    /// Emits a FootnotesPart carrying the pipeline's footnote group: the two separator
    /// entries, then one footnote per note whose first paragraph opens with the
    /// reference mark.
    /// </summary>
    private void BuildFootnotes(MarkdownDocument document)
    {
        // Only the first FootnoteGroup among the top-level blocks is used.
        FootnoteGroup? group = null;
        foreach (var block in document)
        {
            if (block is FootnoteGroup footnoteGroup)
            {
                group = footnoteGroup;
                break;
            }
        }
        // Without footnotes no part is added, and _hyperlinkOwner stays on the main part.
        if (group is null) return;

        var part = _mainPart!.AddNewPart<FootnotesPart>();
        // Links inside note bodies must be related from the footnotes part, so the owner is
        // switched before any body renders.
        _hyperlinkOwner = part;
        var footnotes = new Footnotes();

        // The spec-required separator entries.
        footnotes.Append(new DocumentFormat.OpenXml.Wordprocessing.Footnote(new Paragraph(new Run(new SeparatorMark())))
        {
            Type = FootnoteEndnoteValues.Separator,
            Id = -1,
        });
        footnotes.Append(new DocumentFormat.OpenXml.Wordprocessing.Footnote(new Paragraph(new Run(new ContinuationSeparatorMark())))
        {
            Type = FootnoteEndnoteValues.ContinuationSeparator,
            Id = 0,
        });

        foreach (var child in group)
        {
            if (child is not Markdig.Extensions.Footnotes.Footnote note) continue;

            // The id is note.Order, the same number RenderInlines writes into each
            // FootnoteReference, which ties a reference to this body.
            var footnote = new DocumentFormat.OpenXml.Wordprocessing.Footnote
            {
                Id = note.Order,
            };

            // The footnote element itself serves as the container, so paragraphs, lists and tables
            // from the note are appended straight into it.
            _inFootnote = true;
            foreach (var block in note)
            {
                RenderBlock(block, footnote, inQuote: false);
            }
            _inFootnote = false;

            // The reference mark heads the first paragraph, followed by a single space.
            var mark = new Run(
                new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }),
                new FootnoteReferenceMark());
            // Default RunStyle, so MakeRun attaches no run properties to the space.
            var postText = MakeRun(" ", new RunStyle());

            // Direct children only; the first paragraph found gets the mark in front of its
            // content.
            var firstParagraph = footnote.GetFirstChild<Paragraph>();
            if (firstParagraph is not null)
            {
                var properties = firstParagraph.GetFirstChild<ParagraphProperties>();
                if (properties is not null)
                {
                    // Both runs are inserted at the same spot, the space first and then the mark,
                    // which leaves the order properties, mark, space, content.
                    firstParagraph.InsertAfter(postText, properties);
                    firstParagraph.InsertAfter(mark, properties);
                }
                else
                {
                    // Same reverse-order trick at position 0 when the paragraph has no properties.
                    firstParagraph.InsertAt(postText, 0);
                    firstParagraph.InsertAt(mark, 0);
                }
            }
            else
            {
                // A note that produced no paragraph, such as an empty one, still gets a paragraph
                // holding its mark.
                footnote.Append(new Paragraph(mark));
            }

            footnotes.Append(footnote);
        }

        part.Footnotes = footnotes;
        // Restore, so hyperlinks in the body are related from the main part.
        _hyperlinkOwner = _mainPart!;
    }

    /// <summary>
    /// Appends the Word form of one Markdown block to container, which may be the body, a footnote
    /// or a table cell. inQuote carries block-quote styling down through nested content.
    /// </summary>
    private void RenderBlock(Block block, OpenXmlElement container, bool inQuote)
    {
        switch (block)
        {
            case HeadingBlock heading:
                container.Append(RenderHeading(heading));
                break;
            case ParagraphBlock paragraph:
                // Level -1 marks a paragraph outside any list, so RenderParagraph adds neither
                // numbering nor list indentation.
                container.Append(RenderParagraph(paragraph, inQuote, numId: null, level: -1, firstInItem: false));
                break;
            case ListBlock list:
                RenderList(list, container, inQuote, level: 0);
                break;
            case QuoteBlock quote:
                // A nested quote flattens into the same single border and indent, because inQuote
                // is just a flag.
                foreach (var child in quote)
                {
                    // Quoted lists come back through RenderList like any other.
                    RenderBlock(child, container, inQuote: true);
                }
                break;
            case Markdig.Extensions.Tables.Table table:
                RenderTable(table, container);
                break;
            // FencedCodeBlock derives from CodeBlock, so its case has to come first; both go to
            // RenderCode.
            case FencedCodeBlock fencedCode:
                container.Append(RenderCode(fencedCode));
                break;
            case CodeBlock code:
                container.Append(RenderCode(code));
                break;
            case ThematicBreakBlock:
                container.Append(RenderThematicBreak());
                break;
            case HtmlBlock:
            case FootnoteGroup:
                // Raw HTML is skipped; the footnote group goes to its own part.
                break;
            case DefinitionTerm term:
                // keepNext keeps a term on the same page as the definition that follows it.
                container.Append(RenderLeafInlines(term, new RunStyle { Bold = true }, keepNext: true));
                break;
            case DefinitionItem item:
                foreach (var child in item)
                {
                    // Definition paragraphs get a 480-twip indent. ParagraphProperties is never
                    // null here, because RenderParagraph always appends it. Inside a quote they go
                    // through RenderBlock instead and get the quote's own indent.
                    if (child is ParagraphBlock paragraph && !inQuote)
                    {
                        var rendered = RenderParagraph(paragraph, inQuote, numId: null, level: -1, firstInItem: false);
                        rendered.ParagraphProperties!.Append(new Indentation { Left = "480" });
                        container.Append(rendered);
                    }
                    else
                    {
                        RenderBlock(child, container, inQuote);
                    }
                }
                break;
            case FigureCaption caption:
                container.Append(RenderLeafInlines(caption, new RunStyle { Italic = true, Color = "555555" }, keepNext: false));
                break;
            default:
                // Unknown container blocks still have children worth carrying.
                if (block is ContainerBlock children)
                {
                    foreach (var child in children)
                    {
                        RenderBlock(child, container, inQuote);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Flattens a Markdown list into sibling paragraphs in container, because Word lists are plain
    /// paragraphs that carry numbering properties. level is the nesting depth, and nested lists
    /// recurse with level + 1.
    /// </summary>
    private void RenderList(ListBlock list, OpenXmlElement container, bool inQuote, int level)
    {
        // Example: a list nested ten deep is rendered at level 8.
        var clampedLevel = Math.Min(level, MaxListLevel);
        // OrderedStart is parsed from the source; "5" gives a start of 5, while a missing,
        // non-numeric or negative value gives 1.
        var numId = list.IsOrdered
            ? NewOrderedNumId(
                clampedLevel,
                int.TryParse(list.OrderedStart, out var start) && start >= 0 ? start : 1)
            : _bulletNumId;

        foreach (var item in list)
        {
            if (item is not ListItemBlock listItem) continue;
            // Only the first paragraph of an item carries numId and so shows the bullet or number;
            // later paragraphs get null and are indented under the item text.
            var first = true;
            foreach (var child in listItem)
            {
                // A nested list does not clear first, so if an item opens with a nested list, its
                // next paragraph still receives the marker.
                if (child is ListBlock nested)
                {
                    RenderList(nested, container, inQuote, level + 1);
                    continue;
                }

                if (child is ParagraphBlock paragraph)
                {
                    container.Append(
                        RenderParagraph(paragraph, inQuote, first ? numId : null, level, first));
                    first = false;
                    continue;
                }

                // Code, tables and other blocks in an item render without list indentation, and
                // clearing first keeps any later paragraph unnumbered.
                RenderBlock(child, container, inQuote);
                first = false;
            }
        }
    }

    private Paragraph RenderHeading(HeadingBlock heading)
    {
        var paragraph = new Paragraph();
        var properties = new ParagraphProperties();
        // keepNext keeps a heading on the same page as the paragraph that follows it.
        properties.Append(new KeepNext());
        properties.Append(new SpacingBetweenLines
        {
            Before = heading.Level <= 2 ? "240" : "160",
            After = "80",
        });
        // Outline levels count from 0, so "#" maps to level 0; this is what Word's navigation pane
        // reads.
        properties.Append(new OutlineLevel { Val = heading.Level - 1 });
        paragraph.Append(properties);

        // Sizes are half-points: level 1 is 20 pt, level 3 is 14 pt, and level 6 or deeper is 11
        // pt.
        var size = heading.Level switch
        {
            1 => "40",
            2 => "32",
            3 => "28",
            4 => "26",
            5 => "24",
            _ => "22",
        };
        var style = new RunStyle { Bold = true, SizeHalfPoints = size, Color = "2F5496" };

        if (heading.Inline is not null)
        {
            foreach (var element in RenderInlines(heading.Inline, style))
            {
                paragraph.Append(element);
            }
        }

        return paragraph;
    }

    /// <summary>
    /// Builds one paragraph. numId and level attach list numbering, firstInItem is not used by the
    /// shown code, and inQuote adds the quote border, indent and italic gray text.
    /// </summary>
    private Paragraph RenderParagraph(
        ParagraphBlock block,
        bool inQuote,
        int? numId,
        int level,
        bool firstInItem)
    {
        var paragraph = new Paragraph();
        var properties = new ParagraphProperties();

        if (numId is not null)
        {
            // Property children are appended in the schema's order (numPr, pBdr, spacing, ind).
            // The list level is clamped here, but the continuation indent below uses the unclamped
            // level.
            properties.Append(new NumberingProperties(
                new NumberingLevelReference { Val = Math.Min(level, MaxListLevel) },
                new NumberingId { Val = numId.Value }));
        }

        if (inQuote)
        {
            // Border size is in eighths of a point, so 18 is 2.25 pt; Space 8 puts 8 points
            // between the rule and the text.
            properties.Append(new ParagraphBorders(
                new LeftBorder
                {
                    Val = BorderValues.Single,
                    Color = "CCCCCC",
                    Size = 18,
                    Space = 8,
                }));
        }

        properties.Append(new SpacingBetweenLines
        {
            After = "120",
            Line = "276",
            LineRule = LineSpacingRuleValues.Auto,
        });
        if (inQuote)
        {
            // In a quote this direct indent takes precedence over list indentation, so quoted list
            // items sit at 480 twips.
            properties.Append(new Indentation { Left = "480" });
        }
        else if (numId is null && level >= 0)
        {
            // Continuation lines inside a list item align under the item text; a paragraph
            // outside any list comes with level -1.
            properties.Append(new Indentation { Left = (720 * (level + 1)).ToString() });
        }
        paragraph.Append(properties);

        var style = inQuote ? new RunStyle { Italic = true, Color = "555555" } : new RunStyle();
        if (block.Inline is not null)
        {
            foreach (var element in RenderInlines(block.Inline, style))
            {
                paragraph.Append(element);
            }
        }

        return paragraph;
    }

    /// <summary>
    /// Used for definition terms and figure captions: one paragraph, 3 pt (60 twips) after, with an
    /// optional keepNext.
    /// </summary>
    private Paragraph RenderLeafInlines(LeafBlock block, RunStyle style, bool keepNext)
    {
        var paragraph = new Paragraph();
        var properties = new ParagraphProperties();
        if (keepNext)
        {
            properties.Append(new KeepNext());
        }
        properties.Append(new SpacingBetweenLines { After = "60", Line = "276", LineRule = LineSpacingRuleValues.Auto });
        paragraph.Append(properties);

        if (block.Inline is not null)
        {
            foreach (var element in RenderInlines(block.Inline, style))
            {
                paragraph.Append(element);
            }
        }

        return paragraph;
    }

    /// <summary>
    /// Renders a whole code block as one bordered, shaded paragraph. Lines are separated by w:br
    /// rather than split into paragraphs, so the box stays in one piece.
    /// </summary>
    private static Paragraph RenderCode(LeafBlock code)
    {
        var paragraph = new Paragraph();
        var properties = new ParagraphProperties();
        properties.Append(new ParagraphBorders(
            new TopBorder { Val = BorderValues.Single, Color = "DDDDDD", Size = 4, Space = 1 },
            new LeftBorder { Val = BorderValues.Single, Color = "DDDDDD", Size = 4, Space = 4 },
            new BottomBorder { Val = BorderValues.Single, Color = "DDDDDD", Size = 4, Space = 1 },
            new RightBorder { Val = BorderValues.Single, Color = "DDDDDD", Size = 4, Space = 4 }));
        properties.Append(new Shading
        {
            Val = ShadingPatternValues.Clear,
            Color = "auto",
            Fill = "F6F8FA",
        });
        properties.Append(new SpacingBetweenLines { Before = "120", After = "120" });
        paragraph.Append(properties);

        // Lines.ToString includes the line endings. CRLF is normalised and trailing newlines are
        // dropped, so "a\r\nb\n" gives ["a", "b"]. An empty block gives [""], which is one empty
        // run.
        var lines = code.Lines.ToString().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                paragraph.Append(new Run(new Break()));
            }

            // Size "18" half-points is 9 pt Consolas.
            paragraph.Append(MakeRun(lines[i], new RunStyle { Monospace = true, SizeHalfPoints = "18" }));
        }

        return paragraph;
    }

    private static Paragraph RenderThematicBreak()
    {
        // An empty paragraph whose bottom border draws the rule line.
        var paragraph = new Paragraph();
        var properties = new ParagraphProperties();
        properties.Append(new ParagraphBorders(new BottomBorder
        {
            Val = BorderValues.Single,
            Color = "BBBBBB",
            Size = 6,
            Space = 1,
        }));
        properties.Append(new SpacingBetweenLines { Before = "120", After = "120" });
        paragraph.Append(properties);
        return paragraph;
    }

    private void RenderTable(Markdig.Extensions.Tables.Table table, OpenXmlElement container)
    {
        var wordTable = new DocumentFormat.OpenXml.Wordprocessing.Table();
        // A pct width is in fiftieths of a percent, so 5000 means the full text width.
        wordTable.Append(new TableProperties(
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new RightBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "BFBFBF" })));

        // The grid gets as many columns as the widest row. DefaultIfEmpty(0) keeps Max from
        // throwing on a table with no rows, and the grid columns carry no widths.
        var columns = table.OfType<Markdig.Extensions.Tables.TableRow>().Select(r => r.Count).DefaultIfEmpty(0).Max();
        var grid = new TableGrid();
        for (var i = 0; i < columns; i++)
        {
            grid.Append(new GridColumn());
        }
        wordTable.Append(grid);

        foreach (var child in table)
        {
            if (child is not Markdig.Extensions.Tables.TableRow row) continue;
            var wordRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            // Each row emits only the cells it has; shorter rows are not padded out to the grid.
            foreach (var cellChild in row)
            {
                if (cellChild is not Markdig.Extensions.Tables.TableCell cell) continue;
                var wordCell = new DocumentFormat.OpenXml.Wordprocessing.TableCell();
                var cellProperties = new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Auto });
                if (row.IsHeader)
                {
                    cellProperties.Append(new Shading
                    {
                        Val = ShadingPatternValues.Clear,
                        Color = "auto",
                        Fill = "F2F2F2",
                    });
                }
                wordCell.Append(cellProperties);

                // A Word cell needs at least one paragraph, so an empty cell gets a
                // blank one.
                var hadContent = false;
                foreach (var cellContent in cell)
                {
                    if (cellContent is ParagraphBlock paragraph)
                    {
                        var wordParagraph = new Paragraph();
                        // Header cells are bold and shaded. Cell paragraphs get no paragraph
                        // properties, so they use the document defaults.
                        var style = new RunStyle { Bold = row.IsHeader };
                        if (paragraph.Inline is not null)
                        {
                            foreach (var element in RenderInlines(paragraph.Inline, style))
                            {
                                wordParagraph.Append(element);
                            }
                        }
                        wordCell.Append(wordParagraph);
                        hadContent = true;
                        continue;
                    }
                    // Non-paragraph cell content renders with the cell as its container.
                    RenderBlock(cellContent, wordCell, inQuote: false);
                    hadContent = true;
                }
                if (!hadContent)
                {
                    wordCell.Append(new Paragraph());
                }

                wordRow.Append(wordCell);
            }
            wordTable.Append(wordRow);
        }

        container.Append(wordTable);

        // Word always expects a paragraph after a table before more content.
        container.Append(new Paragraph());
    }

    /// <summary>
    /// Renders inline containers into Open XML elements. Styling is carried solely as an
    /// immutable <see cref="RunStyle"/> value that flows down the tree, so there is no
    /// shared state.
    /// </summary>
    private IEnumerable<OpenXmlElement> RenderInlines(ContainerInline container, RunStyle style)
    {
        var elements = new List<OpenXmlElement>();
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    elements.Add(MakeRun(literal.Content.ToString(), style));
                    break;
                case EmphasisInline emphasis:
                    // Nested emphasis composes: "**a *b***" renders b with the bold style from the
                    // outer call plus italic from the inner one.
                    elements.AddRange(RenderInlines(emphasis, ApplyEmphasis(style, emphasis)));
                    break;
                case CodeInline code:
                    elements.Add(MakeRun(code.Content, style with { Monospace = true, Shade = true }));
                    break;
                case LinkInline { IsImage: true } image:
                    // Images are not embedded; an italic bracketed note keeps the reference.
                    elements.Add(MakeRun($"[görsel: {image.Url}]", style with { Italic = true, Color = "777777" }));
                    break;
                case LinkInline link:
                    // The link inline itself serves as the label container holding its text
                    // inlines.
                    elements.AddRange(MakeHyperlink(link.Url!, link, style));
                    break;
                case AutolinkInline autolink:
                {
                    var url = (autolink.IsEmail ? "mailto:" : string.Empty) + autolink.Url;
                    elements.AddRange(MakeHyperlink(url, label: null, style, fallbackText: autolink.Url));
                    break;
                }
                case HtmlEntityInline entity:
                    // Transcoded holds the decoded character, so "&amp;" renders as "&".
                    elements.Add(MakeRun(entity.Transcoded.ToString(), style));
                    break;
                case MathInline math:
                    // Math is kept as its source text in monospace.
                    elements.Add(MakeRun(math.Content.ToString(), style with { Monospace = true }));
                    break;
                case AbbreviationInline abbreviation:
                    // Only the abbreviation's label is written; its expansion is dropped.
                    elements.Add(MakeRun(abbreviation.Abbreviation.Label ?? string.Empty, style));
                    break;
                case LineBreakInline lineBreak:
                    // A hard break becomes a Word line break; a soft break becomes a single space,
                    // which stays because MakeRun preserves spaces.
                    elements.Add(lineBreak.IsHard
                        ? new Run(new Break())
                        : MakeRun(" ", style));
                    break;
                case HtmlInline tag:
                    // The spacing tag between adjacent footnote references becomes a
                    // superscript space.
                    if (tag.Tag == FootnotePreview.AdjacentSeparator
                        && tag.PreviousSibling is FootnoteLink
                        && tag.NextSibling is FootnoteLink)
                    {
                        elements.Add(MakeRun(" ", style with { Superscript = true, Subscript = false }));
                    }
                    // Any other inline HTML is dropped.
                    break;
                case FootnoteLink footnoteLink:
                    // Back-links and links without a resolved note produce nothing.
                    if (footnoteLink.IsBackLink || footnoteLink.Footnote is null) break;
                    var number = footnoteLink.Footnote.Order;
                    // A reference rendered inside a footnote body cannot point at a
                    // <w:footnote>, so it renders as the superscripted number.
                    if (_inFootnote || !_emittedFootnotes.Add(number))
                    {
                        // A repeat reference to an already-emitted note renders as its
                        // superscripted number rather than a second footnote body.
                        elements.Add(MakeRun(
                            number.ToString(),
                            style with { Superscript = true, Subscript = false }));
                        break;
                    }
                    elements.Add(new Run(
                        new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }),
                        new FootnoteReference
                        {
                            Id = number,
                        }));
                    break;
                case TaskList task:
                    // Task checkboxes are written as filled or empty square glyphs followed by a
                    // space.
                    elements.Add(MakeRun(task.Checked ? "■ " : "□ ", style));
                    break;
                default:
                    if (inline is ContainerInline children)
                    {
                        elements.AddRange(RenderInlines(children, style));
                    }
                    break;
            }
        }
        return elements;
    }

    /// <summary>
    /// Maps the emphasis delimiter to formatting on a copy of style. Superscript and subscript
    /// clear each other, so the innermost one wins.
    /// </summary>
    private static RunStyle ApplyEmphasis(RunStyle style, EmphasisInline emphasis)
    {
        var delimiterChar = emphasis.DelimiterChar;
        var delimiterCount = emphasis.DelimiterCount;

        switch (delimiterChar)
        {
            case '+':
                return style with { Underline = true };
            // A single '~' means subscript and a double '~~' means strikethrough.
            case '~' when delimiterCount == 1:
                return style with { Subscript = true, Superscript = false };
            case '~':
                return style with { Strike = true };
            case '^':
                return style with { Superscript = true, Subscript = false };
            case '=':
                return style with { Highlight = true };
            case '"':
                return style with { Italic = true };
            // '*' and '_' fall here: a count of 1 gives italic, 2 gives bold, and 3 or more gives
            // both.
            default:
            {
                if (delimiterCount >= 3)
                {
                    return style with { Bold = true, Italic = true };
                }
                if (delimiterCount == 2)
                {
                    return style with { Bold = true };
                }
                return style with { Italic = true };
            }
        }
    }

    /// <summary>
    /// Returns the runs for a link, wrapped in a w:hyperlink when the target can be expressed, or
    /// returned unwrapped otherwise. It returns a sequence so callers can splice it straight into
    /// the parent.
    /// </summary>
    private IEnumerable<OpenXmlElement> MakeHyperlink(
        string url,
        ContainerInline? label,
        RunStyle style,
        string? fallbackText = null)
    {
        // The URL is sanitised and trimmed before classification, so both the link kind and the
        // stored target use the cleaned value.
        url = ExportHelpers.SanitizeXml(url).Trim();
        var kind = ExportHelpers.ClassifyLink(url);

        // Recognised links get the usual hyperlink look as ordinary run styling.
        var linkStyle = kind == ExportHelpers.LinkKind.Other
            ? style
            : style with { Underline = true, Color = "0563C1" };

        var children = new List<OpenXmlElement>();
        if (label is not null)
        {
            children.AddRange(RenderInlines(label, linkStyle));
        }
        // An empty label, or an autolink with no label, shows fallbackText or else the URL itself.
        if (children.Count == 0)
        {
            children.Add(MakeRun(fallbackText ?? url, linkStyle));
        }

        switch (kind)
        {
            // "#intro" becomes an internal link to the bookmark named "intro"; a bare "#" has no
            // target, so its runs are returned unlinked.
            case ExportHelpers.LinkKind.Relative when url.StartsWith('#'):
                return string.Equals(url, "#", StringComparison.Ordinal)
                    ? children
                    : new OpenXmlElement[] { new Hyperlink(children) { Anchor = url[1..], History = true } };

            case ExportHelpers.LinkKind.Web:
            case ExportHelpers.LinkKind.Relative:
                // If the Uri constructor or the relationship call throws, the styled runs are
                // still returned, just without a link.
                try
                {
                    var target = new Uri(url, UriKind.RelativeOrAbsolute);
                    var relationship = _hyperlinkOwner!.AddHyperlinkRelationship(target, isExternal: true);
                    return new OpenXmlElement[]
                    {
                        new Hyperlink(children) { Id = relationship.Id, History = true },
                    };
                }
                catch
                {
                    return children;
                }
        }

        // Kind Other reaches here and keeps the unstyled runs with no link.
        return children;
    }

    /// <summary>
    /// Builds a run whose <c>RunProperties</c> element is only attached when there is
    /// something to put in it. Run-properties children are appended in schema order.
    /// </summary>
    private static Run MakeRun(string text, RunStyle style)
    {
        // Properties are collected in a detached element and attached only if something was added,
        // so plain text produces a bare w:r.
        var run = new Run();
        var properties = new RunProperties();

        // The checks run in schema order (rFonts, b, i, strike, color, sz, highlight, u, shd,
        // vertAlign), so the appended children come out valid in any combination.
        if (style.Monospace)
        {
            properties.Append(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas", ComplexScript = "Consolas" });
        }
        if (style.Bold)
        {
            properties.Append(new Bold());
        }
        if (style.Italic)
        {
            properties.Append(new Italic());
        }
        if (style.Strike)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Strike());
        }
        if (style.Color is not null)
        {
            properties.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = style.Color });
        }
        if (style.SizeHalfPoints is not null)
        {
            properties.Append(new FontSize { Val = style.SizeHalfPoints });
        }
        if (style.Highlight)
        {
            properties.Append(new Highlight { Val = HighlightColorValues.Yellow });
        }
        if (style.Underline)
        {
            properties.Append(new Underline { Val = UnderlineValues.Single });
        }
        if (style.Shade)
        {
            properties.Append(new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = "EAEAEA",
            });
        }
        // If both flags are set, superscript wins; vertAlign holds only one value.
        if (style.Superscript)
        {
            properties.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
        }
        else if (style.Subscript)
        {
            properties.Append(new VerticalTextAlignment { Val = VerticalPositionValues.Subscript });
        }

        if (properties.HasChildren)
        {
            run.Append(properties);
        }
        // Preserve spaces that are significant within a paragraph.
        run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(ExportHelpers.SanitizeXml(text))
        {
            Space = SpaceProcessingModeValues.Preserve,
        });
        return run;
    }

    /// <summary>
    /// Footnote numbers that already have a real FootnoteReference in this document. Add returning
    /// false marks a repeat reference. Write clears it.
    /// </summary>
    private readonly HashSet<int> _emittedFootnotes = new();

    /// <summary>
    /// Per-run formatting. Immutable, so nesting copies rather than mutating shared
    /// state.
    /// </summary>
    private readonly record struct RunStyle
    {
        public bool Bold { get; init; }
        public bool Italic { get; init; }
        public bool Strike { get; init; }
        public bool Underline { get; init; }
        public bool Monospace { get; init; }
        public bool Shade { get; init; }
        public bool Highlight { get; init; }
        public bool Superscript { get; init; }
        public bool Subscript { get; init; }
        public string? Color { get; init; }
        public string? SizeHalfPoints { get; init; }
    }
}

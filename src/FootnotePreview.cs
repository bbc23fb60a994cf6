/*
 * Turns Markdown footnote references and definitions into Unicode superscript digits for a preview
 * and returns a rewritten copy of the text. Transform first runs SeparateAdjacentReferences, which
 * puts an HTML comment between back-to-back references so the parser sees each reference on its
 * own. References inside code, HTML, math, autolinks and link URLs are skipped. Transform then
 * parses the prepared text with the shared pipeline, collects character ranges with their
 * replacements, sorts them, and copies the text with each range swapped out. FindVerbatimRegions
 * and IsInside supply a sorted list of protected ranges and a binary-search lookup over it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Extensions.Footnotes;

namespace MarkdownPreview;

/// <summary>
/// Markdown önizlemesi için dipnot başvurularını ve tanımlarını Unicode üst simgeye dönüştürür.
/// Kaynak metin değiştirilmez; dönüştürülmüş bir kopya döndürülür.
/// </summary>
internal static class FootnotePreview
{
    /// <summary>
    /// Transform later finds this separator as an HtmlInline whose Tag equals this exact text, so
    /// the inserted and the matched text are the same constant.
    /// </summary>
    internal const string AdjacentSeparator = "<!-- -->";

    /// <summary>
    /// Matches a reference such as [^1] only when another reference follows at once; the lookahead
    /// does not consume the second one, so in [^1][^2][^3] both [^1] and [^2] match and each gets a
    /// separator after it.
    /// </summary>
    private static readonly Regex AdjacentReference = new(@"\[\^[^\[\]\r\n]+\](?=\[\^[^\[\]\r\n]+\])", RegexOptions.Compiled);
    /// <summary>
    /// UsePreciseSourceLocation gives nodes spans that are offsets into the parsed text, and every
    /// replacement range below is built from those spans.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .UsePreciseSourceLocation()
        .Build();

    public static string SeparateAdjacentReferences(string markdown)
    {
        // Without "][^" no two references can touch, so parsing is skipped; null comes back as an
        // empty string.
        if (string.IsNullOrEmpty(markdown) || !markdown.Contains("][^"))
        {
            return markdown ?? string.Empty;
        }
        MatchCollection references = AdjacentReference.Matches(markdown);
        if (references.Count == 0)
        {
            return markdown;
        }
        // The document is parsed only once a candidate exists, to find ranges where reference-like
        // text is literal.
        List<(int Start, int End)> code = FindVerbatimRegions(Markdig.Markdown.Parse(markdown, Pipeline));
        var splits = new List<int>();
        foreach (Match reference in references)
        {
            if (IsInside(code, reference.Index))
            {
                continue;
            }
            // The split point is just after the first reference: in x[^1][^2] the match at index 1
            // with length 4 gives 5, so the output is x[^1]<!-- -->[^2].
            splits.Add(reference.Index + reference.Length);
        }
        if (splits.Count == 0)
        {
            return markdown;
        }
        // Matches come in ascending order, so the split points do too and a single forward pass
        // copies each slice followed by the separator.
        var output = new StringBuilder(markdown.Length + (splits.Count * AdjacentSeparator.Length));
        int previous = 0;
        foreach (int split in splits)
        {
            output.Append(markdown, previous, split - previous).Append(AdjacentSeparator);
            previous = split;
        }
        output.Append(markdown, previous, markdown.Length - previous);
        return output.ToString();
    }

    /// <summary>
    /// Returns ranges with inclusive ends, sorted by start and merged so none overlap; IsInside's
    /// binary search depends on both properties.
    /// </summary>
    private static List<(int Start, int End)> FindVerbatimRegions(MarkdownDocument document)
    {
        var regions = new List<(int Start, int End)>();
        foreach (MarkdownObject descendant in document.Descendants())
        {
            switch (descendant)
            {
                case CodeBlock or HtmlBlock or CodeInline or HtmlInline or AutolinkInline or Markdig.Extensions.Mathematics.MathInline:
                {
                    if (!descendant.Span.IsEmpty)
                    {
                        regions.Add((descendant.Span.Start, descendant.Span.End));
                    }
                    break;
                }
                // For a link only the URL part is protected, so references in the link text are
                // still separated.
                case LinkInline link when !link.UrlSpan.IsEmpty:
                {
                    regions.Add((link.UrlSpan.Start, link.UrlSpan.End));
                    break;
                }
            }
        }
        regions.Sort((a, b) => a.Start.CompareTo(b.Start));
        var merged = new List<(int Start, int End)>(regions.Count);
        foreach (var region in regions)
        {
            // Regions that overlap or touch, e.g. (3,7) and (8,10), merge into (3,10), which keeps
            // the list ordered for the binary search.
            if (merged.Count > 0 && region.Start <= merged[^1].End + 1)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, region.End));
                continue;
            }
            merged.Add(region);
        }
        return merged;
    }

    /// <summary>
    /// Ends are inclusive, so a position equal to a region's End counts as inside.
    /// </summary>
    private static bool IsInside(List<(int Start, int End)> regions, int position)
    {
        int low = 0;
        int high = regions.Count - 1;
        while (low <= high)
        {
            int middle = (low + high) / 2;
            if (position < regions[middle].Start)
            {
                high = middle - 1;
                continue;
            }
            if (position > regions[middle].End)
            {
                low = middle + 1;
                continue;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Dipnot başvurularını ve tanımlarını üst simgeye çevirir, bitişik başvurular
    /// arasındaki ayırıcıyı boşlukla değiştirir ve dipnot grubunda yer almayan
    /// tanımları kaldırır.
    /// </summary>
    public static string Transform(string markdown)
    {
        // Without "[^" there is no reference or definition to convert.
        if (string.IsNullOrEmpty(markdown) || !markdown.Contains("[^"))
        {
            return markdown ?? string.Empty;
        }
        string preparedMarkdown = SeparateAdjacentReferences(markdown);
        // Parsing the prepared text makes every span below an offset into preparedMarkdown, and
        // the output is built from that same text.
        MarkdownDocument document = Markdig.Markdown.Parse(preparedMarkdown, Pipeline);
        var definitions = document.Descendants<FootnoteLinkReferenceDefinition>().ToList();
        if (definitions.Count == 0)
        {
            // Returning the original rather than the prepared text keeps inserted separators out
            // of the result when nothing is converted.
            return markdown;
        }
        // Footnotes found under a FootnoteGroup are converted; definitions whose footnote is not
        // among them are deleted below.
        var groupedFootnotes = new HashSet<Footnote>();
        foreach (FootnoteGroup group in document.OfType<FootnoteGroup>())
        {
            foreach (Footnote footnote in group.OfType<Footnote>())
            {
                groupedFootnotes.Add(footnote);
            }
        }
        var replacements = new List<(int Start, int End, string Replacement)>();
        var removedDefinitions = new List<(int Start, int End)>();
        var processedDefinitions = new HashSet<Footnote>();
        foreach (FootnoteLinkReferenceDefinition definition in definitions)
        {
            // A footnote is handled once even if several definitions point to it.
            if (definition.Footnote is not { } footnote || definition.Span.IsEmpty || !processedDefinitions.Add(footnote))
            {
                continue;
            }
            int definitionStart = definition.Span.Start;
            // The character right after the definition span must be the colon; if something else
            // is there, the definition is left untouched.
            int definitionColonEnd = definition.Span.End + 1;
            if (definitionColonEnd >= preparedMarkdown.Length || preparedMarkdown[definitionColonEnd] != ':')
            {
                continue;
            }
            int afterColon = definitionColonEnd + 1; // text span start
            // Exclusive end of the footnote body, never earlier than the character after the
            // colon.
            int footnoteEnd = Math.Max(afterColon, footnote.Span.IsEmpty ? afterColon : footnote.Span.End + 1);
            if (!groupedFootnotes.Contains(footnote))
            {
                // The removal also takes one following CRLF or LF, so no empty line is left where
                // the definition was.
                int endOfLine = footnoteEnd;
                if (endOfLine < preparedMarkdown.Length && preparedMarkdown[endOfLine] == '\r') { endOfLine++; }
                if (endOfLine < preparedMarkdown.Length && preparedMarkdown[endOfLine] == '\n') { endOfLine++; }
                removedDefinitions.Add((definitionStart, endOfLine));
                continue;
            }
            string superscript = Superscript(footnote.Order);
            int firstLineEnd = preparedMarkdown.IndexOf('\n', afterColon);
            if (firstLineEnd < 0) { firstLineEnd = preparedMarkdown.Length; }
            // A label with only whitespace after the colon on its line, as in a definition whose
            // text starts on the next indented line, becomes just the superscript on that line.
            bool definitionLineHasContent = !preparedMarkdown.AsSpan(afterColon, firstLineEnd - afterColon).IsWhiteSpace();
            if (!definitionLineHasContent)
            {
                // A '\r' before the break lies inside the replaced range, so it is written back
                // with the replacement; the '\n' itself stays outside the range.
                replacements.Add((definitionStart, firstLineEnd, superscript + (firstLineEnd > 0 && preparedMarkdown[firstLineEnd - 1] == '\r' ? "\r" : "")));
            }
            else
            {
                int contentStart = afterColon;
                // Only one space or tab after the colon is dropped and a single space follows the
                // superscript, so [^1]: Text becomes ¹ Text when Order is 1.
                if (contentStart < preparedMarkdown.Length && (preparedMarkdown[contentStart] == ' ' || preparedMarkdown[contentStart] == '\t'))
                {
                    contentStart++;
                }
                replacements.Add((definitionStart, contentStart, superscript + " "));
            }
            // Devam satırlarının girintisi (en çok 4 boşluk ya da bir sekme) kaldırılır.
            int lineScan = firstLineEnd + 1;
            while (lineScan < footnoteEnd)
            {
                int cursor = lineScan;
                // Counts up to four leading spaces; a tab is removed only when the line begins
                // with it.
                for (; cursor < preparedMarkdown.Length && (cursor - lineScan) < 4 && preparedMarkdown[cursor] == ' '; cursor++) { }
                if (cursor == lineScan && cursor < preparedMarkdown.Length && preparedMarkdown[cursor] == '\t') { cursor++; }
                if (cursor > lineScan)
                {
                    replacements.Add((lineScan, cursor, string.Empty));
                }
                int nextLineBreak = preparedMarkdown.IndexOf('\n', lineScan);
                if (nextLineBreak < 0) { break; }
                lineScan = nextLineBreak + 1;
            }
        }
        foreach (FootnoteLink link in document.Descendants<FootnoteLink>())
        {
            // Back-links, links without a footnote and links with no span keep their text.
            if (link.IsBackLink || link.Footnote is null || link.Span.IsEmpty)
            {
                continue;
            }
            replacements.Add((link.Span.Start, link.Span.End + 1, Superscript(link.Footnote.Order)));
        }
        foreach (HtmlInline separator in document.Descendants<HtmlInline>())
        {
            if (separator.Tag != AdjacentSeparator || separator.Span.IsEmpty)
            {
                continue;
            }
            // Between two references the separator becomes a space so the superscripts stay apart,
            // as in ¹ ²; anywhere else it is dropped.
            bool flankedByLinks = separator.PreviousSibling is FootnoteLink
                && separator.NextSibling is FootnoteLink;
            replacements.Add((
                separator.Span.Start,
                separator.Span.End + 1,
                flankedByLinks ? " " : string.Empty));
        }
        foreach (var region in removedDefinitions)
        {
            replacements.Add((region.Start, region.End, string.Empty));
        }
        // Sorted by start, with the longer range first when starts are equal, so a
        // whole-definition removal wins over a shorter edit at the same offset.
        replacements.Sort((a, b) => a.Start == b.Start ? (b.End - b.Start).CompareTo(a.End - a.Start) : a.Start.CompareTo(b.Start));
        var builder = new StringBuilder(preparedMarkdown.Length);
        int previousIndex = 0;
        foreach ((int start, int end, string replacement) in replacements)
        {
            // A range that starts before the end of the last applied one overlaps it and is
            // skipped.
            if (start >= previousIndex)
            {
                builder.Append(preparedMarkdown, previousIndex, start - previousIndex).Append(replacement);
                previousIndex = end;
            }
        }
        builder.Append(preparedMarkdown, previousIndex, preparedMarkdown.Length - previousIndex);
        return builder.ToString();
    }

    internal static string Superscript(int number)
    {
        // Negative numbers become 0; each decimal digit maps to its superscript glyph, so 12 gives
        // ¹².
        string digits = Math.Max(number, 0).ToString();
        var result = new char[digits.Length];
        for (int index = 0; index < digits.Length; index++)
        {
            result[index] = "⁰¹²³⁴⁵⁶⁷⁸⁹"[digits[index] - '0'];
        }
        return new string(result);
    }
}

/*
 * Exports one Turkish sample to Word and to PDF and inspects what comes out. The sample covers
 * headings, links of several kinds, a footnote, a nested list with a second paragraph, an ordered
 * list, a quote, a table, a code block and a rule. The Word file is opened read-only with the Open
 * XML SDK and schema-validated. The PDF is read by running the pdftotext and pdfinfo programs, so
 * both must be found on the path.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MarkdownPreview.Services;

namespace MarkdownPreview.Tests;

public class ExportTests
{
    /// <summary>
    /// Each call makes a fresh temp folder, so no two outputs share a path.
    /// </summary>
    private static string Target(string name) => Path.Combine(Directory.CreateTempSubdirectory("medimd-export-").FullName, name);

    /// <summary>
    /// The "sürüyor" line is the first item's second paragraph. The "javascript:" link sits beside
    /// an in-document anchor and a relative file link.
    /// </summary>
    private const string Sample =
        "# Başlık şğıİ\n\nMetin **kalın** *italik* `kod` ve [bağlantı](https://example.com)[^1].\n\n" +
        "[bölüm](#ikinci) [dosya](docs/a.md) [betik](javascript:alert(1))\n\n" +
        "- bir\n\n  sürüyor\n  - iç\n- iki\n\n3. üç\n4. dört\n\n> alıntı\n\n| Ad | Değer |\n| --- | --- |\n| Çiğdem | 1 |\n\n" +
        "```\nkod bloğu\n```\n\n---\n\n## İkinci\n\n[^1]: Kaynak [adres](https://example.org).\n";

    [Fact]
    public void Word_export_is_valid_Open_XML_with_links_by_kind_and_real_footnotes()
    {
        var path = Target("hepsi.docx");
        new DocxExportService().Export(Sample, path);

        using var doc = WordprocessingDocument.Open(path, false);
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc));
        var body = doc.MainDocumentPart!.Document!.Body!;
        // Only the "#" and "##" headings carry an outline level, so exactly 0 then 1 is expected.
        Assert.Equal([0, 1], body.Descendants<OutlineLevel>().Select(o => o.Val!.Value));
        Assert.Single(body.Descendants<Table>());
        // 720 twentieths of a point, that is half an inch, puts the continuation paragraph under
        // the item's text.
        Assert.Equal("720", body.Descendants<Paragraph>().Single(p => p.InnerText == "sürüyor").ParagraphProperties!.Indentation!.Left!.Value);
        // The list holds exactly these two, so the "#ikinci" link and the "javascript:" link
        // produce no relationship.
        Assert.Equal(["https://example.com", "docs/a.md"], doc.MainDocumentPart.HyperlinkRelationships.Select(r => r.Uri.OriginalString));
        // The in-document link becomes an anchor on the hyperlink instead of a relationship.
        Assert.Equal("ikinci", body.Descendants<Hyperlink>().Single(h => h.Anchor is not null).Anchor!.Value);
        Assert.Single(body.Descendants<FootnoteReference>());
        // Filtering to ids above zero must leave exactly one footnote, the one from "[^1]".
        var note = doc.MainDocumentPart.FootnotesPart!.Footnotes!.Elements<Footnote>().Single(f => f.Id!.Value > 0);
        Assert.Equal("Kaynak adres.", note.InnerText.Trim());
        // A link inside a footnote is registered on the footnotes part's own relationships, not on
        // the main part's.
        Assert.Contains(doc.MainDocumentPart.FootnotesPart.HyperlinkRelationships, r => r.Uri.Host == "example.org");
    }

    [Fact]
    public void Pdf_export_keeps_Turkish_letters_and_the_footnote()
    {
        var path = Target("belge.pdf");
        new PdfExportService().Export(Sample, path);

        // "-" sends the extracted text to standard output, which Run captures.
        var text = Run("pdftotext", "-layout", path, "-");
        Assert.Contains("Başlık şğıİ", text);
        Assert.Contains("Çiğdem", text);
        // The footnote mark has to follow the link text directly, as a superscript one.
        Assert.Contains("bağlantı¹", text);
        Assert.Contains("¹ Kaynak adres", text);
        Assert.Contains("(A4)", Run("pdfinfo", path));
        // A list item's second paragraph starts under the item's text, not under its bullet.
        var words = Run("pdftotext", "-bbox", path, "-");
        // Finds the word's element in the bounding-box output and parses its xMin attribute.
        // Invariant culture is used because the numbers are written with a dot.
        double Left(string word) => double.Parse(Regex.Match(words, $"xMin=\"([\\d.]+)\"[^>]*>{word}<").Groups[1].Value, CultureInfo.InvariantCulture);
        // A 3-point tolerance allows for small differences in glyph placement.
        Assert.InRange(Left("sürüyor") - Left("bir"), -3, 3);
    }

    /// <summary>
    /// Standard output is read to the end before waiting. Waiting first could block for good once
    /// the pipe fills.
    /// </summary>
    private static string Run(string program, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

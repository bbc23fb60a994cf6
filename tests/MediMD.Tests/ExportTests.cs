using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MarkdownPreview.Services;

namespace MarkdownPreview.Tests;

public class ExportTests
{
    private static string Target(string name) => Path.Combine(Directory.CreateTempSubdirectory("medimd-export-").FullName, name);

    private const string Sample =
        "# Başlık şğıİ\n\nMetin **kalın** *italik* `kod` ve [bağlantı](https://example.com)[^1].\n\n" +
        "- bir\n  - iç\n- iki\n\n3. üç\n4. dört\n\n> alıntı\n\n| Ad | Değer |\n| --- | --- |\n| Çiğdem | 1 |\n\n" +
        "```\nkod bloğu\n```\n\n---\n\n## İkinci\n\n[^1]: Kaynak [adres](https://example.org).\n";

    [Fact]
    public void Word_export_of_every_element_is_valid_Open_XML()
    {
        var path = Target("hepsi.docx");
        new DocxExportService().Export(Sample, path);

        using var doc = WordprocessingDocument.Open(path, false);
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc));
        var body = doc.MainDocumentPart!.Document!.Body!;
        Assert.Equal([0, 1], body.Descendants<OutlineLevel>().Select(o => o.Val!.Value));
        Assert.Single(body.Descendants<Table>());
        Assert.Contains(doc.MainDocumentPart.FootnotesPart!.HyperlinkRelationships, r => r.Uri.Host == "example.org");
    }

    [Fact]
    public void Pdf_export_keeps_Turkish_letters_and_the_footnote()
    {
        var path = Target("belge.pdf");
        new PdfExportService().Export(Sample, path);

        var text = Run("pdftotext", "-layout", path, "-");
        Assert.Contains("Başlık şğıİ", text);
        Assert.Contains("Çiğdem", text);
        Assert.Contains("bağlantı¹", text);
        Assert.Contains("¹ Kaynak adres", text);
        Assert.Contains("(A4)", Run("pdfinfo", path));
    }

    private static string Run(string program, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void Word_export_writes_hyperlinks_and_real_footnotes()
    {
        var path = Target("belge.docx");
        new DocxExportService().Export("# Başlık\n\n[site](https://example.com) ve dipnot[^1].\n\n[^1]: Kaynak metni.\n", path);

        using var doc = WordprocessingDocument.Open(path, false);
        var main = doc.MainDocumentPart!;
        Assert.Contains(main.HyperlinkRelationships, r => r.Uri.ToString() == "https://example.com/");
        Assert.Single(main.Document!.Body!.Descendants<FootnoteReference>());
        var note = main.FootnotesPart!.Footnotes!.Elements<Footnote>().Single(f => f.Id!.Value > 0);
        Assert.Contains("Kaynak metni.", note.InnerText);
    }
}

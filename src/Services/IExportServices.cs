/*
 * Two export contracts, each writing markdown text to a Word or PDF file path.
 */
namespace MarkdownPreview.Services;

public interface IDocxExportService
{
    void Export(string markdown, string outputPath);
}

public interface IPdfExportService
{
    void Export(string markdown, string outputPath);
}

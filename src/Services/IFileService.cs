/*
 * Opens and saves markdown files in a given encoding and picks Word and PDF targets; every call is
 * asynchronous and may return null.
 */
using System.Text;

namespace MarkdownPreview.Services;

public interface IFileService
{
    Task<FilePick?> OpenMarkdownAsync();
    Task<string?> SaveMarkdownAsync(string content, string? existingPath, Encoding encoding);
    Task<string?> PickDocxTargetAsync(string suggestedName);
    Task<string?> PickPdfTargetAsync(string suggestedName);
}

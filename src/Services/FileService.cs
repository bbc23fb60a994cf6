/*
 * Wraps the Avalonia storage provider of an owner window to open markdown files, save them and
 * choose export targets. Opening reads the picked file's stream through TextFileCodec and returns
 * its local path, text and the encoding the codec reports as a FilePick. Saving takes the path
 * from an earlier open or save: a non-file URI whose file the provider finds is written through
 * the provider, and anything else goes to TextFileCodec.WriteAtomicAsync. A first save asks for a
 * target and returns either its local path or its URI, which the next save recognizes. Every
 * picker returns null when the user cancels.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace MarkdownPreview.Services;

public sealed record FilePick(string Path, string Content, System.Text.Encoding Encoding);

public sealed class FileService : IFileService
{
    /// <summary>
    /// Supplies the StorageProvider for every picker, so the dialogs belong to this window.
    /// </summary>
    private readonly Window _owner;

    private static readonly FilePickerFileType MarkdownType = new("Markdown")
    {
        Patterns = ["*.md", "*.markdown", "*.mkd"],
        MimeTypes = ["text/markdown"]
    };

    private static readonly FilePickerFileType DocxType = new("Word Belgesi")
    {
        Patterns = ["*.docx"],
        MimeTypes = ["application/vnd.openxmlformats-officedocument.wordprocessingml.document"]
    };

    private static readonly FilePickerFileType PdfType = new("PDF Belgesi")
    {
        Patterns = ["*.pdf"],
        MimeTypes = ["application/pdf"]
    };

    public FileService(Window owner) => _owner = owner;

    public async Task<FilePick?> OpenMarkdownAsync()
    {
        // Markdown is the first filter, and the All entry lets other files be chosen as well.
        var files = await _owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Markdown Dosyası Aç",
            AllowMultiple = false,
            FileTypeFilter = [MarkdownType, FilePickerFileTypes.All]
        });

        // Cancelling yields an empty list, which becomes null.
        if (files.Count == 0) return null;
        var file = files[0];
        await using var stream = await file.OpenReadAsync();
        var (content, encoding) = await TextFileCodec.ReadAsync(stream);
        return new FilePick(file.Path.LocalPath, content, encoding);
    }

    public async Task<string?> SaveMarkdownAsync(string content, string? existingPath,
        System.Text.Encoding encoding)
    {
        if (!string.IsNullOrEmpty(existingPath))
        {
            // A document saved to non-local storage is kept by its URI, so it is found again
            // through the storage provider and written through its stream.
            if (Uri.TryCreate(existingPath, UriKind.Absolute, out var uri) && !uri.IsFile
                && await _owner.StorageProvider.TryGetFileFromPathAsync(uri) is { } stored)
            {
                await using var storedStream = await stored.OpenWriteAsync();
                await using var storedWriter = new StreamWriter(storedStream, encoding);
                await storedWriter.WriteAsync(content);
                return existingPath;
            }
            // A local path such as "C:\notes\a.md" parses as a file URI, and "notes/a.md" fails to
            // parse as absolute, so both land here. So does a URI whose stored file can no longer
            // be found.
            await TextFileCodec.WriteAtomicAsync(existingPath, content, encoding);
            return existingPath;
        }

        var file = await _owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Markdown Olarak Kaydet",
            SuggestedFileName = "belge.md",
            DefaultExtension = "md",
            FileTypeChoices = [MarkdownType]
        });
        if (file is null) return null;

        // A picked file with a local path gets the codec's write, and otherwise the URI branch
        // below runs.
        var path = file.TryGetLocalPath();
        if (path is not null)
        {
            await TextFileCodec.WriteAtomicAsync(path, content, encoding);
            return path;
        }

        // Fallback for non-local storage writes straight into the picked file's stream, with no
        // temp file step, and returns the file's URI, which has no local path.
        await using var stream = await file.OpenWriteAsync();
        await using var writer = new StreamWriter(stream, encoding);
        await writer.WriteAsync(content);
        return file.Path.AbsoluteUri;
    }

    public async Task<string?> PickDocxTargetAsync(string suggestedName)
    {
        var file = await _owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Word'e Aktar",
            SuggestedFileName = string.IsNullOrWhiteSpace(suggestedName) ? "belge.docx" : suggestedName,
            DefaultExtension = "docx",
            FileTypeChoices = [DocxType]
        });
        // Only the chosen path is returned, and no file is written here.
        return file?.Path.LocalPath;
    }

    public async Task<string?> PickPdfTargetAsync(string suggestedName)
    {
        var file = await _owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "PDF Olarak Kaydet",
            SuggestedFileName = string.IsNullOrWhiteSpace(suggestedName) ? "belge.pdf" : suggestedName,
            DefaultExtension = "pdf",
            FileTypeChoices = [PdfType]
        });
        return file?.Path.LocalPath;
    }
}

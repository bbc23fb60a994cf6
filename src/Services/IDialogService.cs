/*
 * Asks, asynchronously, whether a named document's unsaved changes are saved, discarded or
 * cancelled.
 */
namespace MarkdownPreview.Services;

public enum UnsavedChoice { Save, Discard, Cancel }

public interface IDialogService
{
    Task<UnsavedChoice> ConfirmUnsavedAsync(string documentName);
}

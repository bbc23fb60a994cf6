/*
 * Shows the unsaved-changes prompt as a modal window owned by the given window; closing it without
 * a choice counts as Cancel.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using MarkdownPreview.Views;

namespace MarkdownPreview.Services;

public sealed class DialogService : IDialogService
{
    private readonly Window _owner;

    public DialogService(Window owner) => _owner = owner;

    public async Task<UnsavedChoice> ConfirmUnsavedAsync(string documentName)
    {
        var window = new ConfirmSaveWindow(documentName);
        return await window.ShowDialog<UnsavedChoice?>(_owner) ?? UnsavedChoice.Cancel;
    }
}

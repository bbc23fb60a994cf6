/*
 * Avalonia dialog that asks whether to save changes to a named document, and closes with Save,
 * Discard or Cancel as its dialog result.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MarkdownPreview.Services;

namespace MarkdownPreview.Views;

public partial class ConfirmSaveWindow : Window
{
    public ConfirmSaveWindow() : this("Adsız") { }

    public ConfirmSaveWindow(string documentName)
    {
        InitializeComponent();
        // This lookup needs InitializeComponent to have run first, because that call builds the
        // named controls.
        this.FindControl<TextBlock>("QuestionText").Text =
            $"\"{documentName}\" belgesindeki değişiklikler kaydedilsin mi?";
        // Focus is set once the window has opened, so Save takes the first key press.
        Opened += (_, _) => this.FindControl<Button>("SaveButton")?.Focus();
    }

    private void OnSave(object sender, RoutedEventArgs e) => Close(UnsavedChoice.Save);
    private void OnDiscard(object sender, RoutedEventArgs e) => Close(UnsavedChoice.Discard);
    private void OnCancel(object sender, RoutedEventArgs e) => Close(UnsavedChoice.Cancel);
}

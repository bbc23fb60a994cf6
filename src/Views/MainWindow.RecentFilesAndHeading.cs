/*
 * Shows each recent file as a left-aligned tool button and applies heading levels to selected
 * lines. Each button runs the command on the enclosing ItemsControl's data context and passes the
 * file item, which is also its text and tooltip.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MarkdownPreview.ViewModels;
using MarkdownPreview.Services;

namespace MarkdownPreview.Views;

public partial class MainWindow : Window
{
    private static readonly FuncDataTemplate<object> RecentFileTemplate = new((_, _) =>
    {
        var text = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The empty binding displays the item itself, trimmed with an ellipsis when too long.
        text.Bind(TextBlock.TextProperty, new Binding());

        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = text
        };
        button.Classes.Add("tool");
        // The button's own data context is the file item, so the command is found on the nearest
        // ItemsControl's data context.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenRecentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, new Binding());
        return button;
    });

    /// <summary>
    /// Each selected line is rewritten separately by the per-line overload.
    /// </summary>
    private void SetHeading(int level)
    {
        // Level 2 turns every selected line into "## line".
        TransformSelectedLines(lines => lines.Select(l => SetHeading(l, level)).ToArray());
    }
}

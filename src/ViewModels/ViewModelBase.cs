/*
 * Common base for view models, with property-change notification from ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MarkdownPreview.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}

/*
 * Keeps the category box and the model list in step with the selected models. SyncCategoryBox sets
 * the box from a model while _updatingCategoryBox is raised, so CategoryBox_SelectionChanged
 * ignores those changes and saves only a user's pick, to every selected model. The category
 * manager dialog runs under the same flag, and the box is synced again afterwards. A visual-tree
 * search and a scroll-offset restore support the list.
 */
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using XamlBrushes = System.Windows.Media.Brushes;
using ModelLibrary.Core.Models;
using ModelLibrary.Data;
using ModelLibrary.Embroidery;
using ModelLibrary.App.Controls;
using ModelLibrary.App.Dialogs;
using ModelLibrary.Indexing;
using ModelLibrary.Printing;
using ModelLibrary.Rendering;
using Microsoft.Web.WebView2.Core;
using IOPath = System.IO.Path;
using WinForms = System.Windows.Forms;
using Microsoft.Win32;

namespace ModelLibrary.App;

/// <summary>The application's single main window: library, viewport, printing.</summary>
public partial class MainWindow : System.Windows.Window, ILibraryManagerHost
{
    /// <summary>
    /// Corner-bracket icons on a 16-unit grid: the expand path draws its corners at the outer edge,
    /// the restore path draws them pointing inward.
    /// </summary>
    private static readonly Geometry ExpandViewportGeometry = Geometry.Parse("M2,6 L2,2 L6,2 M10,2 L14,2 L14,6 M14,10 L14,14 L10,14 M6,14 L2,14 L2,10");
    private static readonly Geometry RestoreViewportGeometry = Geometry.Parse("M2,6 L6,6 L6,2 M14,6 L10,6 L10,2 M14,10 L10,10 L10,14 M2,10 L6,10 L6,14");

    /// <summary>
    /// Depth-first search that tests each child before its subtree, so the first match in visual
    /// order wins; returns null when nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        var children = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < children; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
            {
                return typed;
            }

            var nested = FindDescendant<T>(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    private void RestoreListScrollOffset(double? offset)
    {
        // A null offset means nothing was saved, so the list keeps its current position.
        if (offset is not { } stored)
        {
            return;
        }

        var scrollViewer = GetModelListScrollViewer();
        if (scrollViewer is null)
        {
            return;
        }

        // Queued at Loaded priority so the scroll runs after higher-priority layout work that is
        // already pending.
        _ = Dispatcher.InvokeAsync(
            () => scrollViewer.ScrollToVerticalOffset(stored),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SyncCategoryBox(ModelItem? model)
    {
        // The finally block clears the flag on both the early return and the normal path.
        _updatingCategoryBox = true;
        try
        {
            if (model is null)
            {
                CategoryBox.SelectedItem = null;
                return;
            }

            // Only the first category is shown. A model with none shows the first assignable
            // category, and an id not in the assignable list leaves the box empty.
            var current = model.Categories.FirstOrDefault();
            CategoryBox.SelectedItem = current is null
                ? _viewModel.AssignableCategories.FirstOrDefault()
                : _viewModel.AssignableCategories.FirstOrDefault(c => c.Id == current.Id);
        }
        finally
        {
            _updatingCategoryBox = false;
        }
    }

    private async void CategoryBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_updatingCategoryBox)
        {
            return;
        }

        var selected = ModelList.SelectedItems.OfType<ModelItem>().ToArray();
        if (selected.Length == 0 && _viewModel.SelectedModel is { } focused)
        {
            selected = [focused];
        }

        if (selected.Length == 0)
        {
            return;
        }

        foreach (var item in selected)
        {
            // Updates run one at a time in selection order. A non-Category selection passes null.
            await _viewModel.SetModelCategoryAsync(item, CategoryBox.SelectedItem as Category);
        }

        ModelList.ScrollIntoView(selected[0]);
        // N0 groups digits, so 1200 models read as "1,200" in a culture that uses commas.
        _viewModel.StatusText = selected.Length == 1
            ? $"Updated category for {selected[0].Name}."
            : $"Updated category for {selected.Length:N0} selected model(s).";
    }

    private void Categories_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new CategoryManagerWindow(_viewModel)
        {
            Owner = this
        };
        // A renamed or deleted category leaves the box's list, which must not save "no category"
        // for the selected models; the box shows the selection's category again afterwards.
        _updatingCategoryBox = true;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            _updatingCategoryBox = false;
        }

        // Prefers the focused model over the list's first selection; null clears the box.
        SyncCategoryBox(_viewModel.SelectedModel ?? ModelList.SelectedItems.OfType<ModelItem>().FirstOrDefault());
    }

}

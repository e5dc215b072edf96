using ModelLibrary.App.Native;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ModelLibrary.App;

/// <summary>
/// Picker for the library's folders: a checkbox <see cref="TreeView"/> on
/// the left and, on the right, a live list of what is currently showing — every
/// checkbox flips the gallery behind this window instantly
/// (see <see cref="FolderFilterTree"/>).
/// </summary>
public partial class FolderFilterWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly Action<Window> _openLibraryManager;
    private IReadOnlyList<FolderFilterNode> _roots = Array.Empty<FolderFilterNode>();

    public FolderFilterWindow(
        MainViewModel viewModel,
        IReadOnlyList<LibraryFolder> folders,
        Action<Window> openLibraryManager)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _viewModel = viewModel;
        _openLibraryManager = openLibraryManager;

        ShowTree(folders);
        PreviewList.ItemsSource = viewModel.FilteredModels;
        UpdateStatus();

        // The filtered models can change behind an open window, and the preview
        // and its count must follow.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // Unsubscribing on close stops the long-lived view model from keeping this window alive
        // and from updating controls that are already gone.
        Closed += (_, _) => viewModel.PropertyChanged -= ViewModel_PropertyChanged;
    }

    /// <summary>
    /// Rebuilds the tree from the registered folders and the indexed file paths,
    /// and syncs its checkboxes with the current folder filter.</summary>
    private void ShowTree(IReadOnlyList<LibraryFolder> folders)
    {
        // The tree is built from the registered folders plus the paths of every indexed model, not
        // just the filtered ones. That way folders hidden by the filter can still be ticked back
        // on.
        _roots = FolderFilterTree.Build(
            folders,
            _viewModel.Models.Select(model => model.FilePath));
        FolderFilterTree.RefreshChecks(_roots, _viewModel.FolderFilter);

        FolderTree.ItemsSource = _roots;
        NoFoldersPanel.Visibility = _roots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // --- Folder scope -------------------------------------------------------

    private void FolderCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // This handler is only wired to the template CheckBox, whose DataContext is the node it
        // shows.
        if (sender is not CheckBox { DataContext: FolderFilterNode node } checkBox)
        {
            return;
        }

        // The checkbox has already toggled, so a checked node is one the user
        // wants included.
        _viewModel.SetFolderFilters(FolderFilterTree.ChangesFor(node, _roots, _viewModel.FolderFilter));

        // A change can affect other rows too, so the whole tree is refreshed,
        // not just this row.
        FolderFilterTree.RefreshChecks(_roots, _viewModel.FolderFilter);
        // The binding is OneWay, so the click's own toggle is replaced by the value the tree
        // computed. This keeps the control from drifting away from the model.
        checkBox.SetCurrentValue(ToggleButton.IsCheckedProperty, node.IsChecked);

        UpdateStatus();
    }

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ShowAllFolders();
        FolderFilterTree.RefreshChecks(_roots, _viewModel.FolderFilter);
        UpdateStatus();
    }

    private async void ManageLibrary_Click(object sender, RoutedEventArgs e)
    {
        // The manager is run with this window as its owner. The tree is reloaded after it returns,
        // whether or not anything changed.
        _openLibraryManager(this);
        try
        {
            // The manager may have added, renamed or removed folders, so the tree is rebuilt.
            ShowTree(await _viewModel.GetLibraryFoldersAsync());
        }
        catch (Exception)
        {
            // If the folders cannot be read, the tree simply stays as it is.
        }

        UpdateStatus();
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.FilteredModels))
        {
            return;
        }

        // The list is reassigned because the property may now hold a different collection
        // instance.
        PreviewList.ItemsSource = _viewModel.FilteredModels;
        UpdateStatus();
    }

    /// <summary>One line that always says what is currently on screen, and whether
    /// anything past the folder scope is also trimming it.</summary>
    private void UpdateStatus()
    {
        int total = _viewModel.Models.Count;
        int shown = _viewModel.FilteredModels.Count;
        int selected = _viewModel.FolderFilter.SelectedCount;

        // A count of zero means no folder restriction, so it reads as "all folders" rather than "0
        // folders".
        StatusTitle.Text = selected == 0
            ? "Showing all folders"
            : $"Showing {selected:N0} folder{(selected == 1 ? "" : "s")}";
        StatusDetail.Text = shown != total
            ? $"  ·  {shown:N0} of {total:N0} items"
            : $"  ·  {total:N0} item{(total == 1 ? "" : "s")}";
        StatusDot.Fill = (Brush)FindResource(selected == 0 ? "SuccessBrush" : "AccentBrush");

        // Active filters other than the folder scope are flagged separately.
        int otherFilters = _viewModel.ActiveFilterCount - (_viewModel.IsFolderFilterActive ? 1 : 0);
        OtherFiltersText.Visibility = otherFilters > 0 ? Visibility.Visible : Visibility.Collapsed;

        ShowAllButton.IsEnabled = selected > 0;
        ListCountText.Text = $"{shown:N0} item{(shown == 1 ? "" : "s")}";
        // The empty message appears only when items exist but none match. An empty library shows
        // the no-folders panel instead.
        EmptyListText.Visibility = shown == 0 && total > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ModelLibrary.App.Native;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;

namespace ModelLibrary.App.Dialogs;

/// <summary>Lists the library's categories and creates, renames and deletes them.</summary>
public partial class CategoryManagerWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly ListCollectionView _categories;
    private bool _busy;

    public CategoryManagerWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _viewModel = viewModel;
        // The view model's list starts with the "All Categories" entry of the filter, which has the
        // empty id and is no category to manage. The view follows the list as it changes.
        _categories = new ListCollectionView(viewModel.AllCategories)
        {
            Filter = item => item is Category { Id: var id } && id != Guid.Empty
        };
        CategoryList.ItemsSource = _categories;
        viewModel.AllCategories.CollectionChanged += (_, _) => UpdateState();
        UpdateState();
    }

    private Category? Selected => CategoryList.SelectedItem as Category;

    private void UpdateState()
    {
        EmptyText.Visibility = _categories.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
        RenameButton.IsEnabled = !_busy && Selected is not null;
        DeleteButton.IsEnabled = !_busy && Selected is not null;
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateState();

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        var name = AskName("New category", "Name of the new category:", string.Empty);
        if (name is null)
        {
            return;
        }

        await RunAsync(async () => CategoryList.SelectedItem = await _viewModel.CreateCategoryAsync(name));
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } category || _busy)
        {
            return;
        }

        var name = AskName("Rename category", $"New name for \"{category.Name}\":", category.Name);
        if (name is null)
        {
            return;
        }

        await RunAsync(() => _viewModel.RenameCategoryAsync(category, name));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } category)
        {
            return;
        }

        // No is the default, so pressing Enter keeps the category.
        var answer = MessageBox.Show(this,
            $"Delete the category \"{category.Name}\"? Its models stay in the library; they are only taken out of this category.",
            "Delete category", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(() => _viewModel.DeleteCategoryAsync(category));
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>The trimmed name typed into the prompt, or null when it was cancelled or left blank.</summary>
    private string? AskName(string title, string prompt, string initial)
    {
        var dialog = new TextPromptDialog(title, prompt, initial) { Owner = this };
        return dialog.ShowDialog() == true && dialog.InputText.Trim() is { Length: > 0 } name ? name : null;
    }

    /// <summary>Runs one change with the buttons off, and shows a failure instead of letting it end the program.</summary>
    private async Task RunAsync(Func<Task> change)
    {
        _busy = true;
        UpdateState();
        try
        {
            await change();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Could not change the categories: " + error.Message, "Categories",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _busy = false;
            UpdateState();
        }
    }
}

/*
 * Runs a two-step first-run setup in which the user first picks which file types to show, then
 * picks the folders to read. Continue saves the chosen types through the view model before the
 * folder step opens. Finish hands the ticked folders to the view model and then closes the window.
 * A shared busy flag disables the buttons and blocks closing while either call is awaited.
 * UpdateState recomputes every button's enabled state from the picker, the folder list and that
 * flag. Completed tells the caller whether setup ended normally or the user quit from the types
 * step.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Indexing.Library;

namespace ModelLibrary.App;

/// <summary>
/// The window shown on first launch, before garsario opens the library. It asks two questions: which file
/// types to show, and which folders to read.
/// </summary>
public partial class LibrarySetupWindow : Window
{
    private readonly MainViewModel _viewModel;
    private readonly FileTypePickerViewModel _picker = new(null);
    /// <summary>
    /// Holds every folder row on the second step: suggestions in the order returned, then folders
    /// the user added. It persists across Back and Continue, so ticks and additions survive.
    /// </summary>
    private readonly List<FolderChoice> _folders = [];
    /// <summary>
    /// Decides whether closing the window counts as completing or needs a quit prompt, and whether
    /// the selection hint may show.
    /// </summary>
    private bool _onFolderStep;
    private bool _busy;
    /// <summary>
    /// Set only by CloseCompleted, so Window_Closing lets a finish or skip through without any
    /// checks.
    /// </summary>
    private bool _closingConfirmed;
    /// <summary>
    /// The selection Undo restores and compares against. It starts as the view model's defaults and
    /// becomes the saved types after Back.
    /// </summary>
    private IReadOnlySet<string> _startingTypes;

    public LibrarySetupWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _viewModel = viewModel;
        TypePicker.Model = _picker;
        _startingTypes = viewModel.DefaultFileTypes;
        _picker.Select(_startingTypes);
        // Any tick or untick re-evaluates Continue, Undo and the hint.
        _picker.SelectionChanged += (_, _) => UpdateState();
        ShowTypesStep();
        Closing += Window_Closing;
    }

    /// <summary>True once the user finished (or skipped) the setup rather than quitting with no library.</summary>
    public bool Completed { get; private set; }

    private void ShowTypesStep()
    {
        _onFolderStep = false;
        StepText.Text = "STEP 1 OF 2";
        TitleText.Text = "What should garsario show?";
        // The wording depends only on whether the library already has models, since the picker
        // then also ticks types already in use.
        IntroText.Text = _viewModel.Models.Count > 0
            ? "Choose the kinds of files to show in your library; garsario skips every other file in your folders. The recommended types and every type already in your library are ticked. You can change this later in Manage library > File types."
            : "Choose the kinds of files to show in your library; garsario skips every other file in your folders. The recommended types are ticked. You can change this later in Manage library > File types.";
        TypesStep.Visibility = Visibility.Visible;
        FoldersStep.Visibility = Visibility.Collapsed;

        foreach (var visible in new UIElement[] { RecommendedButton, UndoButton, ContinueButton })
        {
            visible.Visibility = Visibility.Visible;
        }
        foreach (var hidden in new UIElement[] { AddFolderButton, BackButton, FinishButton, SkipButton })
        {
            hidden.Visibility = Visibility.Collapsed;
        }
        // Enter triggers Continue on this step and Finish on the folder step.
        ContinueButton.IsDefault = true;
        FinishButton.IsDefault = false;
        UpdateState();
    }

    private async Task ShowFoldersStepAsync()
    {
        _onFolderStep = true;
        StepText.Text = "STEP 2 OF 2";
        TitleText.Text = "Where do you keep your files?";
        IntroText.Text = "Add the folders where you keep your files. garsario shows the types you chose from these folders and their subfolders, and keeps the library up to date while it runs. Your files are never changed.";
        TypesStep.Visibility = Visibility.Collapsed;
        FoldersStep.Visibility = Visibility.Visible;

        foreach (var hidden in new UIElement[] { RecommendedButton, UndoButton, ContinueButton, SelectionHint })
        {
            hidden.Visibility = Visibility.Collapsed;
        }
        foreach (var visible in new UIElement[] { AddFolderButton, BackButton, FinishButton, SkipButton })
        {
            visible.Visibility = Visibility.Visible;
        }
        ContinueButton.IsDefault = false;
        FinishButton.IsDefault = true;

        // The first time this step is shown, the suggested folders are offered, each one ticked.
        if (_folders.Count == 0)
        {
            try
            {
                var suggestions = await _viewModel.SuggestLibraryFoldersAsync();
                foreach (var suggestion in suggestions)
                {
                    _folders.Add(new FolderChoice(suggestion.Path, DescribeSuggestion(suggestion), isSuggestion: true));
                }
            }
            catch (Exception)
            {
                // Suggestions are a convenience; an empty list still leaves the window fully in control.
            }
        }

        ShowFolders();
    }

    private static string DescribeSuggestion(LibraryFolderSuggestion suggestion)
    {
        // N0 groups digits for the current culture. An ItemCount of 1 gives "1 item in your
        // library" and 1234 gives "1,234 items in your library"; a broad folder adds ", a large
        // folder".
        var count = $"{suggestion.ItemCount:N0} item{(suggestion.ItemCount == 1 ? "" : "s")} in your library";
        return LibraryFolderPaths.IsBroadFolder(suggestion.Path) ? $"{count}, a large folder" : count;
    }

    private void ShowFolders()
    {
        // Re-assigning the source makes the list show the folders added since it was last set.
        FolderList.ItemsSource = null;
        FolderList.ItemsSource = _folders;
        // The empty text and the suggestion note follow the current contents of the list.
        NoFoldersText.Visibility = _folders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SuggestionNote.Visibility = _folders.Any(folder => folder.IsSuggestion) ? Visibility.Visible : Visibility.Collapsed;
        UpdateState();
    }

    private void UpdateState()
    {
        var hasSelection = _picker.HasSelection;
        ContinueButton.IsEnabled = !_busy && hasSelection;
        RecommendedButton.IsEnabled = !_busy;
        // SetEquals compares as sets, so the same types ticked in any order leave Undo disabled.
        UndoButton.IsEnabled = !_busy && !_picker.SelectedExtensions.SetEquals(_startingTypes);
        // The hint shows only on the types step when nothing is ticked.
        SelectionHint.Visibility = !_onFolderStep && !hasSelection ? Visibility.Visible : Visibility.Collapsed;
        AddFolderButton.IsEnabled = !_busy;
        BackButton.IsEnabled = !_busy;
        SkipButton.IsEnabled = !_busy;
        // Finish needs at least one ticked folder; a list that is empty or fully unticked leaves
        // it disabled.
        FinishButton.IsEnabled = !_busy && _folders.Any(folder => folder.IsChecked);
    }

    private void UseRecommended_Click(object sender, RoutedEventArgs e)
    {
        _picker.UseRecommended();
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        _picker.Select(_startingTypes);
    }

    /// <summary>
    /// Flow: preview which library items the new types would drop, ask only if some would, save,
    /// then move to the folder step. A failed save keeps the user on the types step.
    /// </summary>
    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (!_picker.HasSelection)
        {
            return;
        }

        var chosen = _picker.SelectedExtensions;
        var change = _viewModel.PreviewFileTypeChange(chosen);
        // Declining leaves the selection as it is, so the user can adjust it and press Continue
        // again.
        if (change.ItemsLeaving.Count > 0 && !ConfirmItemsLeaving(this, change))
        {
            return;
        }

        _busy = true;
        UpdateState();
        try
        {
            await _viewModel.SaveFileTypesAsync(chosen);
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Could not save your file types: " + error.Message, "Set up your library", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The finally block still runs on this return, so the buttons are re-enabled before
            // the user retries.
            return;
        }
        finally
        {
            _busy = false;
            UpdateState();
        }

        await ShowFoldersStepAsync();
    }

    /// <summary>
    /// Asks before turning off file types that items in the library use; true when the user agrees.
    /// </summary>
    internal static bool ConfirmItemsLeaving(Window owner, FileTypeChange change)
    {
        var (title, message) = FileTypeChoices.TurnOffQuestion(change.ItemsLeaving);

        // No is the default, so pressing Enter keeps the file types.
        var choice = MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        return choice == MessageBoxResult.Yes;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Undo now returns to the types just saved rather than the original defaults.
        _startingTypes = _viewModel.EnabledFileTypes;
        _picker.Select(_startingTypes);
        ShowTypesStep();
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose folders to add to your library",
            Multiselect = true,
        };
        // ShowDialog returns a nullable bool, and only an explicit true means folders were chosen.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        foreach (var folder in dialog.FolderNames)
        {
            // Each chosen folder is confirmed on its own, and declining skips only that folder.
            if (!LibraryManagerWindow.ConfirmBroadFolder(this, folder))
            {
                continue;
            }
            // Normalizing before the case-insensitive match lets different spellings of one path
            // hit the same row instead of adding a duplicate.
            var fullPath = LibraryFolderPaths.Normalize(folder);

            // A folder already suggested is simply ticked; a new one lands last and ticked, because the
            // user just asked for it and is about to continue.
            var existing = _folders.FirstOrDefault(candidate => candidate.Path.Equals(fullPath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.IsChecked = true;
            }
            else
            {
                _folders.Add(new FolderChoice(fullPath, "Added by you", isSuggestion: false));
            }
        }

        ShowFolders();
    }

    private void FolderCheck_Changed(object sender, RoutedEventArgs e)
    {
        UpdateState();
    }

    private async void Finish_Click(object sender, RoutedEventArgs e)
    {
        // A ticked suggestion that is a broad folder is confirmed before it is added; folders the user
        // added were confirmed when they were chosen.
        var selected = _folders
            .Where(folder => folder.IsChecked)
            .Where(folder => !folder.IsSuggestion || LibraryManagerWindow.ConfirmBroadFolder(this, folder.Path))
            .Select(folder => folder.Path)
            .ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        _busy = true;
        UpdateState();
        try
        {
            var problems = await _viewModel.ListLibraryFoldersAsync(selected);
            if (problems.Count > 0)
            {
                // Problems are joined with spaces into one status line; the window still closes.
                _viewModel.StatusText = string.Join(" ", problems);
            }
        }
        catch (Exception error)
        {
            // A failed listing is reported through the status text, and setup still counts as
            // completed.
            _viewModel.StatusText = "Could not add the folders: " + error.Message;
        }
        finally
        {
            _busy = false;
        }

        CloseCompleted();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // Skipping still completes setup, because the types were already saved on Continue.
        _viewModel.StatusText = "Open Manage library to add the folders where you keep your files.";
        CloseCompleted();
    }

    private void CloseCompleted()
    {
        Completed = true;
        // Set before Close so Window_Closing returns at once.
        _closingConfirmed = true;
        Close();
    }

    /// <summary>
    /// Checks run in order: a confirmed close passes, a close while busy is cancelled, a close on
    /// the folder step counts as completed, and a close on the types step asks whether to quit.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closingConfirmed)
        {
            return;
        }

        if (_busy)
        {
            e.Cancel = true;
            return;
        }

        // The types step has nothing recorded yet, so quitting there must not start a library; the
        // folders step has already saved them, and finishing opens the library with what was added.
        if (_onFolderStep)
        {
            Completed = true;
            return;
        }

        var quit = MessageBox.Show(
            this,
            "garsario needs to know which files to show before it can open your library.\n\nQuit garsario?",
            "Quit garsario?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) == MessageBoxResult.Yes;
        if (!quit)
        {
            e.Cancel = true;
            return;
        }
        // Tells the caller the user chose to quit before any types were saved.
        Completed = false;
    }

    /// <summary>A folder offered to the user, checked unless the user unticks it.</summary>
    private sealed class FolderChoice : INotifyPropertyChanged
    {
        /// <summary>
        /// New rows start ticked, both suggestions and user-added folders.
        /// </summary>
        private bool _isChecked = true;

        public FolderChoice(string path, string detail, bool isSuggestion)
        {
            Path = path;
            Detail = detail;
            IsSuggestion = isSuggestion;
        }

        public string Path { get; }

        public string Detail { get; }

        public bool IsSuggestion { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Notifies only on a real change, so setting an already-ticked row in
                // AddFolder_Click raises no event.
                if (_isChecked == value)
                {
                    return;
                }
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

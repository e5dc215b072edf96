using System.Windows;
using System.Windows.Controls;
using ModelLibrary.App.Controls;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;
using ModelLibrary.App.ViewModels;
using ModelLibrary.Core.Models;
using ModelLibrary.Indexing.FileScanner;

namespace ModelLibrary.App;

/// <summary>
/// Creates or edits a user-defined file type filter: a name plus any selection of the file types
/// currently offered.
/// </summary>
public partial class CustomFilterDialog : Window
{
    private readonly IReadOnlyList<CustomFileFilter> _existing;
    private readonly CustomFileFilter? _editing;
    private readonly FileTypePickerViewModel _picker;
    private readonly IReadOnlyList<string> _keptTurnedOff;

    /// <param name="existing">the other custom filters, checked against when the filter is saved</param>
    /// <param name="enabled">the file types currently offered, which is all a pick can be made from</param>
    /// <param name="editing">when editing, the filter being edited</param>
    public CustomFilterDialog(IReadOnlyList<CustomFileFilter> existing, IReadOnlySet<string> enabled, CustomFileFilter? editing = null)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _existing = existing;
        _editing = editing;
        // Only types with at least one extension in the enabled set are offered, so a type whose
        // extensions are all off never shows in the picker.
        _picker = new FileTypePickerViewModel(FileTypeCatalog.Types.Where(type => type.Extensions.Any(enabled.Contains)));
        TypePicker.Model = _picker;

        // Every group starts open.
        foreach (var group in _picker.Groups)
        {
            group.IsExpanded = true;
        }

        HeadingText.Text = editing is null ? "Add a filter" : "Edit filter";
        if (editing is not null)
        {
            NameBox.Text = editing.Name;

            // Picks for extensions no longer offered find no type here; those are carried in the
            // kept turned-off list instead.
            _picker.Select(editing.Extensions);

            // Parts turned off do not appear above, but are put back on saving so the filter keeps
            // its parts.
            var turnedOff = FileTypeChoices.TurnedOffTypes(editing, enabled);
            // The whole extension list of each turned-off type is kept, so saving restores the
            // type in full.
            _keptTurnedOff = [.. turnedOff.SelectMany(type => type.Extensions)];
            if (turnedOff.Count > 0)
            {
                TurnedOffNote.Text = FileTypeChoices.TurnedOffNote(editing, enabled) + ". "
                    + (turnedOff.Count == 1 ? "It stays" : "They stay")
                    + " in this filter and "
                    + (turnedOff.Count == 1 ? "is" : "are")
                    + " shown again when turned back on.";
                TurnedOffNote.Visibility = Visibility.Visible;
            }
        }
        else
        {
            // A new filter has no turned-off parts to carry over.
            _keptTurnedOff = [];
        }
        // Focus waits for Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
        // Any change to the picks or the name hides a previous validation message, which stays
        // hidden until the next save attempt.
        _picker.SelectionChanged += (_, _) => ErrorText.Visibility = Visibility.Collapsed;
    }

    /// <summary>The new filter when the dialog is confirmed; null when it is cancelled.</summary>
    public CustomFileFilter? Result { get; private set; }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var picked = _picker.SelectedExtensions;
        // The edited filter's own name is passed so that keeping the same name is not reported as
        // a clash with itself.
        var problem = FileTypeChoices.ValidateCustomFilter(NameBox.Text, picked, _existing, _editing?.Name);
        if (problem is not null)
        {
            ErrorText.Text = problem;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        // The types carry extensions in their own order, so the filter lists them that way whatever
        // order the picks were made in; anything of a type turned off is added back before the list
        // is written out.
        string[] extensions = [.. FileTypeCatalog.Types
            .SelectMany(type => type.Extensions)
            .Where(extension => picked.Contains(extension) || _keptTurnedOff.Contains(extension))];
        // The name is trimmed only here, after validation has seen the untrimmed text.
        Result = new CustomFileFilter(NameBox.Text.Trim(), extensions);
        // Setting DialogResult closes the dialog; Result is set first so the caller can read it.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

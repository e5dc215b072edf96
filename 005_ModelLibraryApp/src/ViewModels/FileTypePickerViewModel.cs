using System.ComponentModel;
using System.Runtime.CompilerServices;
using ModelLibrary.Indexing.FileScanner;

namespace ModelLibrary.App.ViewModels;

/// <summary>
/// The file types a window offers, grouped as the catalog groups them, with a tick per type.
/// </summary>
/// <remarks>
/// A type is ticked when any of its extensions is selected, and a ticked type selects all of them, so
/// the selection always holds whole types.
/// </remarks>
public sealed class FileTypePickerViewModel
{
    /// <param name="types">The types to offer; null offers every catalogued type.</param>
    public FileTypePickerViewModel(IEnumerable<FileTypeInfo>? types = null)
    {
        var offered = (types ?? FileTypeCatalog.Types).ToHashSet();
        // Groups keep the catalog's order; a group with none of its types offered is left out.
        Groups = [.. FileTypeCatalog.Groups
            .Select(group => new FileTypePickerGroup(group,
                [.. group.Types.Where(offered.Contains).Select(type => new FileTypePickerItem(type, OnItemChanged))]))
            .Where(group => group.Types.Count > 0)];
    }

    public IReadOnlyList<FileTypePickerGroup> Groups { get; }

    /// <summary>Raised after any tick changes, whether by a click, <see cref="Select"/> or <see cref="UseRecommended"/>.</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Every extension of every ticked type.</summary>
    public IReadOnlySet<string> SelectedExtensions => Items
        .Where(item => item.IsSelected)
        .SelectMany(item => item.Type.Extensions)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public bool HasSelection => Items.Any(item => item.IsSelected);

    private IEnumerable<FileTypePickerItem> Items => Groups.SelectMany(group => group.Types);

    private bool _selecting;

    /// <summary>
    /// Ticks exactly the offered types that have one of the extensions; extensions of types not offered
    /// are ignored.
    /// </summary>
    public void Select(IEnumerable<string> extensions)
    {
        var wanted = extensions.Select(FileTypeCatalog.NormalizeExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The items' own notifications are held back so listeners hear one change for the whole
        // selection.
        _selecting = true;
        try
        {
            foreach (var item in Items)
            {
                item.IsSelected = item.Type.Extensions.Any(wanted.Contains);
            }
        }
        finally
        {
            _selecting = false;
        }

        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ticks the catalog's recommended types among those offered.</summary>
    public void UseRecommended() => Select(FileTypeCatalog.RecommendedExtensions);

    private void OnItemChanged()
    {
        if (!_selecting)
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

/// <summary>One catalog group in the picker, open or closed.</summary>
public sealed class FileTypePickerGroup(FileTypeGroup group, IReadOnlyList<FileTypePickerItem> types) : INotifyPropertyChanged
{
    private bool _isExpanded;

    public string Name => group.Name;

    public string Description => group.Description;

    public IReadOnlyList<FileTypePickerItem> Types { get; } = types;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }

            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>One file type in the picker with its tick.</summary>
public sealed class FileTypePickerItem : INotifyPropertyChanged
{
    private readonly Action _changed;
    private bool _isSelected;

    internal FileTypePickerItem(FileTypeInfo type, Action changed)
    {
        Type = type;
        _changed = changed;
    }

    public FileTypeInfo Type { get; }

    public string Label => Type.Label;

    public string Description => Type.Description;

    public bool IsRecommended => Type.IsRecommended;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
            _changed();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

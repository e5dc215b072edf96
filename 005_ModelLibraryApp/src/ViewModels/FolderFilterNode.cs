using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ModelLibrary.App.ViewModels;

/// <summary>One row of the folder filter tree: a library folder, a subfolder, the individual-files
/// section or one of its folders.</summary>
/// <param name="kind">What the row stands for.</param>
/// <param name="fullPath">The folder's full path; null only for the individual-files section.</param>
/// <param name="name">The text the row shows.</param>
/// <param name="detail">The second line, such as the parent path.</param>
public sealed class FolderFilterNode(FolderFilterNodeKind kind, string? fullPath, string name, string detail)
    : INotifyPropertyChanged
{
    private bool? _isChecked = false;

    public FolderFilterNodeKind Kind { get; } = kind;

    public string? FullPath { get; } = fullPath;

    public string Name { get; } = name;

    public string Detail { get; } = detail;

    public bool IsOnline { get; set; } = true;

    /// <summary>Items directly in this folder.</summary>
    public int DirectCount { get; set; }

    /// <summary>Items in this folder and everything below it.</summary>
    public int TotalCount { get; set; }

    public ObservableCollection<FolderFilterNode> Children { get; } = [];

    public bool IsExpanded { get; set; }

    /// <summary>True when included, false when not, null when only part of it is.</summary>
    public bool? IsChecked
    {
        get => _isChecked;
        set {
            if (_isChecked == value) {
                return;
            }
            _isChecked = value;
            // A click on one row changes the ticks of others, which only the tree recomputes, so
            // each row tells its check box.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

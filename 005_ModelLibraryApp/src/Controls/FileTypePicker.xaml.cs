using System.Windows.Controls;
using ModelLibrary.App.ViewModels;

namespace ModelLibrary.App.Controls;

/// <summary>The file types offered by a <see cref="FileTypePickerViewModel"/>, one check box per type under each group.</summary>
public partial class FileTypePicker : UserControl
{
    public FileTypePicker()
    {
        InitializeComponent();
    }

    /// <summary>The picker's types and ticks; the control shows whatever model it is given.</summary>
    public FileTypePickerViewModel? Model
    {
        get => DataContext as FileTypePickerViewModel;
        set => DataContext = value;
    }
}

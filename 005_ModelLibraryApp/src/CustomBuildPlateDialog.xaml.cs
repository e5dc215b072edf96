using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;

namespace ModelLibrary.App;

/// <summary>Lets a user enter a build volume that none of the preset plates matches.</summary>
public partial class CustomBuildPlateDialog : Window
{
    /// <summary>The entered build volume when the dialog is confirmed; always valid then.</summary>
    internal BuildPlateSize? Result { get; private set; }

    internal CustomBuildPlateDialog(BuildPlateSize? current)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        if (current is not null)
        {
            WidthBox.Text = Format(current.WidthMm);
            DepthBox.Text = Format(current.DepthMm);
            HeightBox.Text = Format(current.HeightMm);
        }
        Loaded += (_, _) =>
        {
            WidthBox.Focus();
            WidthBox.SelectAll();
        };
    }

    private static string Format(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>Typed input follows the current culture, as in the scale dialog.</summary>
    private static double Read(TextBox box) =>
        double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) ? value : double.NaN;

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var size = new BuildPlateSize(Read(WidthBox), Read(DepthBox), Read(HeightBox));
        if (!size.IsValid)
        {
            ErrorText.Text = "Enter a width, depth, and height greater than 0 mm.";
            return;
        }
        Result = size;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

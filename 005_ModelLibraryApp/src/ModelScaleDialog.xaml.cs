/*
 * Edits a model's scale through two linked text boxes, a percentage and the resulting height in
 * millimetres, and returns the factor in Result when applied. When code writes one box, it sets
 * _updating so that box's TextChanged handler returns at once instead of rewriting the other box.
 * UpdateResult always re-reads the percentage box, so that box alone decides the preview line and
 * the applied factor. The original-size, height-preset and fit-to-plate buttons all go through
 * SetPercent, and ModelScaling decides which factors and sizes are usable.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;
using ModelLibrary.Rendering.Scene;

namespace ModelLibrary.App;

/// <summary>Lets a user choose a selected model's size as a percentage of its CAD size.</summary>
public partial class ModelScaleDialog : Window
{
    private readonly double _widthMm;
    private readonly double _depthMm;
    private readonly double _heightMm;
    private readonly BuildPlateSize? _plate;
    /// <summary>
    /// True while code writes a box, so the TextChanged handlers ignore these programmatic edits.
    /// </summary>
    private bool _updating;

    /// <summary>The chosen size factor, where 1 means the original CAD size.</summary>
    internal double? Result { get; private set; }

    internal ModelScaleDialog(string modelName, int selectedCount, double widthMm, double depthMm,
        double heightMm, double currentFactor, BuildPlateSize? plate)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _widthMm = widthMm;
        _depthMm = depthMm;
        _heightMm = heightMm;
        _plate = plate;
        // With 3 models selected, the title names this model and 2 others.
        TitleText.Text = selectedCount > 1
            ? $"Scale {modelName} and {selectedCount - 1:N0} other selected model(s) by the same percentage"
            : $"Scale {modelName}";
        OriginalSizeText.Text = $"Original size: {Format(widthMm)} × {Format(depthMm)} × {Format(heightMm)} mm";
        FitPlateButton.IsEnabled = plate is { IsValid: true };
        // A current factor of 1.5 shows as 150 in the percentage box.
        SetPercent(currentFactor * 100d);
        Loaded += (_, _) =>
        {
            PercentBox.Focus();
            PercentBox.SelectAll();
        };
    }

    private static string Format(double value) => value.ToString("0.##", CultureInfo.CurrentCulture);

    private bool TryReadPercent(out double factor)
    {
        factor = 0d;
        // Parsed with the current culture, the same culture Format writes with, so displayed
        // values read back.
        if (!double.TryParse(PercentBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var percent)) return false;
        factor = percent / 100d;
        return ModelScaling.IsValid(factor);
    }

    /// <summary>Updates both fields atomically, including the height produced by the percentage.</summary>
    private void SetPercent(double percent)
    {
        _updating = true;
        PercentBox.Text = Format(percent);
        // A model without a positive height leaves the box empty; otherwise 40 mm at 250 % shows
        // 100.
        HeightBox.Text = _heightMm > 0d ? Format(_heightMm * percent / 100d) : string.Empty;
        _updating = false;
        UpdateResult();
    }

    private void PercentBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        if (TryReadPercent(out var factor))
        {
            _updating = true;
            HeightBox.Text = _heightMm > 0d ? Format(_heightMm * factor) : string.Empty;
            _updating = false;
        }
        UpdateResult();
    }

    private void HeightBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updating) return;
        // The percentage is rewritten only when the typed height yields a factor; otherwise the
        // old percentage stays and the preview follows it.
        if (double.TryParse(HeightBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var targetHeight) &&
            ModelScaling.FactorForSize(_heightMm, targetHeight) is { } factor)
        {
            _updating = true;
            PercentBox.Text = Format(factor * 100d);
            _updating = false;
        }
        UpdateResult();
    }

    private void UpdateResult()
    {
        ErrorText.Text = string.Empty;
        ResultText.Text = TryReadPercent(out var factor)
            ? $"Prints at {Format(_widthMm * factor)} × {Format(_depthMm * factor)} × {Format(_heightMm * factor)} mm"
            : "Enter a scale from 0.01 to 100,000 %.";
    }

    private void Original_Click(object sender, RoutedEventArgs e) => SetPercent(100d);

    private void HeightPreset_Click(object sender, RoutedEventArgs e)
    {
        // Preset heights come from the button's Tag and are parsed with the invariant culture,
        // unlike typed input.
        if (sender is Button { Tag: string text } &&
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var targetHeight) &&
            ModelScaling.FactorForSize(_heightMm, targetHeight) is { } factor)
        {
            SetPercent(factor * 100d);
            return;
        }
        ErrorText.Text = "This model has no height to scale from.";
    }

    private void FitPlate_Click(object sender, RoutedEventArgs e)
    {
        // A fit factor of 0.87659 becomes Floor(8765.9) / 100 = 87.65 %.
        if (_plate is { IsValid: true } plate &&
            ModelScaling.FactorToFit(_widthMm, _depthMm, _heightMm,
                                     plate.WidthMm, plate.DepthMm, plate.HeightMm) is { } factor)
        {
            // Rounded down to the two decimals shown, so the applied scale never exceeds the fit.
            SetPercent(Math.Floor(factor * 10000d) / 100d);
            return;
        }
        ErrorText.Text = "Could not work out a size that fits the build volume.";
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadPercent(out var factor))
        {
            ErrorText.Text = "Enter a scale from 0.01 to 100,000 %.";
            return;
        }
        // Result stays null when the dialog is cancelled or closed any other way.
        Result = factor;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

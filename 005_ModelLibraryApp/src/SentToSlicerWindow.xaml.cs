namespace ModelLibrary.App;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;
using ModelLibrary.Core.Models;
using ModelLibrary.Printing.Profiles;

/// <summary>
/// A small always-on-top follow-up window shown after a print is sent to the slicer: it
/// gathers the settings, picks an AI assistant, then copies the picture and the assembled
/// prompt to the clipboard and walks (non-modally) through opening the chat and pasting. The
/// prompt follows the selected assistant, which the user can change at any time, so it's built
/// once the user copies it.
/// </summary>
public partial class SentToSlicerWindow : Window
{
    /// <summary>
    /// Must match the four step circles and the four step bodies declared in the XAML;
    /// UpdateStepIndicator indexes them directly.
    /// </summary>
    private const int StepCount = 4;
    private const double ScreenEdgeMargin = 16;

    private readonly ModelItem _model;
    private readonly IReadOnlyList<ModelProperty> _properties;
    private readonly PrinterProfile _printer;
    private readonly int _otherModelCount;
    private readonly BitmapSource? _picture;
    /// <summary>
    /// Holds the radio buttons in PrintSetupOptions.AiAssistants order, so index 0 is the same
    /// fallback assistant that SelectedAssistant uses.
    /// </summary>
    private readonly List<RadioButton> _aiChoices = [];
    private int _step = 1;

    /// <summary>True when the user confirmed they already sent the exported file.</summary>
    internal bool ConfirmedSent { get; private set; }

    /// <summary>The settings as last entered, captured when the window closes.</summary>
    internal ModelPrintSetup Result { get; private set; }

    /// <summary>The window whose bottom-right corner this one is anchored to; without it the
    /// work area's corner is used.</summary>
    internal Window? PlacementTarget { get; init; }

    /// <summary>
    /// The picture may be null when no capture was made; every picture path checks for that instead
    /// of failing.
    /// </summary>
    internal SentToSlicerWindow(ModelItem model, ModelPrintSetup initial,
        IReadOnlyList<string> knownBrands, IReadOnlyList<ModelProperty> properties,
        PrinterProfile printer, int otherModelCount, BitmapSource? picture)
    {
        InitializeComponent();
        _model = model;
        _properties = properties;
        _printer = printer;
        _otherModelCount = otherModelCount;
        _picture = picture;

        ModelNameBox.Text = initial.ModelName;
        BrandBox.ItemsSource = knownBrands;
        BrandBox.Text = initial.FilamentBrand;
        MaterialBox.ItemsSource = PrintSetupOptions.Materials;
        MaterialBox.Text = initial.Material;
        FinishBox.ItemsSource = PrintSetupOptions.Finishes;
        // A saved finish that isn't in the list would leave a non-editable combo box empty, so it
        // falls back to the first finish.
        FinishBox.SelectedItem = PrintSetupOptions.Finishes.Contains(initial.Finish)
            ? initial.Finish
            : PrintSetupOptions.Finishes[0];
        ColorBox.Text = initial.Color;
        SlicerBox.ItemsSource = PrintSetupOptions.Slicers;
        SlicerBox.Text = initial.Slicer;

        // Lists only the properties the prompt builder will include, so the expander's count
        // matches what is actually sent.
        var included = SlicerPromptBuilder.PromptProperties(model, properties);
        DetailsList.ItemsSource = included;
        DetailsExpander.Header = $"Model details included in the prompt ({included.Count})";

        foreach (string assistant in PrintSetupOptions.AiAssistants)
        {
            var choice = new RadioButton
            {
                Content = assistant,
                GroupName = "AiAssistant",
                Foreground = (Brush)FindResource("WizardTextBrush"),
                FontSize = 16,
                Margin = new Thickness(4, 0, 0, 12),
                IsChecked = assistant == initial.AiAssistant
            };
            // Changing the assistant relabels the Next button and the instructions that name the
            // assistant. The prompt itself is rebuilt only when it is copied.
            choice.Checked += (_, _) => UpdateStep();
            _aiChoices.Add(choice);
            AiChoices.Children.Add(choice);
        }
        // A saved choice that isn't offered any more falls back to the first assistant rather than
        // leaving the group with nothing selected.
        if (_aiChoices.All(choice => choice.IsChecked != true))
            _aiChoices[0].IsChecked = true;

        // Without a picture, the paste-picture step still appears, but its instructions say there
        // is nothing to paste.
        if (picture is null)
        {
            NoPictureText.Visibility = Visibility.Visible;
            ClipboardNote.Text = "A picture of the model couldn't be captured. You can still send the prompt.";
        }
        else
        {
            PicturePreview.Source = picture;
            // The picture is copied right away so it is already on the clipboard. If this fails,
            // step 2 copies it again.
            ClipboardNote.Text = ClipboardWriter.TrySetImage(picture)
                ? "📋 A picture of the model in the viewer has been copied to your clipboard. The next steps help you paste it into an AI chat with the prompt."
                : "The picture couldn't be copied to the clipboard yet. It will be copied again when you open the AI chat.";
        }

        Loaded += (_, _) => PlaceInCorner();
        // The window auto-sizes to its content, and changing a step's body swaps which block is
        // visible. Keeping it anchored to the bottom-right corner makes it grow up and to the left.
        SizeChanged += (_, _) => KeepAnchoredToCorner();
        // Flash the taskbar button too, so a user who switched to another window still notices this
        // one is calling for attention.
        ContentRendered += (_, _) => WindowAttention.Flash(this);
        UpdateStep();
    }

    /// <summary>
    /// Falls back to the first assistant if no button is checked; the constructor normally makes
    /// sure one is.
    /// </summary>
    private string SelectedAssistant =>
        _aiChoices.FirstOrDefault(choice => choice.IsChecked == true)?.Content as string
        ?? PrintSetupOptions.AiAssistants[0];

    /// <summary>
    /// Text fields are trimmed, and the timestamp is taken in UTC at the moment of reading. Both
    /// OnClosing and CopyPrompt call this, so each one gets a fresh timestamp.
    /// </summary>
    private ModelPrintSetup ReadFields() => new(
        _model.FilePath,
        ModelNameBox.Text.Trim(),
        BrandBox.Text.Trim(),
        MaterialBox.Text.Trim(),
        FinishBox.SelectedItem as string ?? PrintSetupOptions.Finishes[0],
        ColorBox.Text.Trim(),
        SlicerBox.Text.Trim(),
        SelectedAssistant,
        DateTime.UtcNow);

    /// <summary>
    /// Each transition does its side effect before advancing. Step 2 opens the chat and copies the
    /// picture; step 3 copies the prompt, replacing the picture on the clipboard. On step 4, Next
    /// closes the window.
    /// </summary>
    private void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case 1:
                _step = 2;
                break;
            case 2:
                // The chat opens first and the picture is copied second, so the picture is already
                // on the clipboard when the browser takes focus.
                OpenChat();
                CopyPicture();
                _step = 3;
                break;
            case 3:
                CopyPrompt();
                _step = 4;
                break;
            default:
                Close();
                return;
        }
        UpdateStep();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Step 1 has no Back button, but this guard keeps _step from dropping below 1.
        if (_step <= 1) return;
        _step--;
        // Going back to the paste step puts the picture back on the clipboard, which the prompt
        // step may have overwritten the last time through.
        if (_step == 3) CopyPicture();
        UpdateStep();
    }

    /// <summary>Shows the current step's body, refreshes the counter, and relabels the two buttons.</summary>
    private void UpdateStep()
    {
        string assistant = SelectedAssistant;

        DetailsStep.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        ChooseAiStep.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PastePictureStep.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        PastePromptStep.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = _step > 1 ? Visibility.Visible : Visibility.Collapsed;

        StepCounter.Text = $"PRINT ASSISTANT  ·  STEP {_step} OF {StepCount}";
        StepTitle.Text = _step switch
        {
            1 => "Sent to the slicer",
            2 => "Ask AI for slicer settings",
            3 => "Paste the picture",
            _ => "Paste the prompt"
        };
        UpdateStepIndicator();

        NextButton.Content = _step switch
        {
            1 => "NEXT",
            2 => $"OPEN {assistant.ToUpperInvariant()}",
            3 => "NEXT: COPY PROMPT",
            _ => "DONE"
        };
        OpenAgainText.Text = $"Open {assistant} again";
        PastePictureInstructions.Text = _picture is null
            ? "There's no picture to paste this time."
            : $"Click in the {assistant} message box and press Ctrl+V. This picture of your model will attach to the message.";
        PastePromptInstructions.Text =
            $"The prompt is copied. Click in the {assistant} message box, press Ctrl+V, then send.";
    }

    /// <summary>Refreshes the step indicator: filled circles for the current and completed steps,
    /// and the current step's label shown in bold.</summary>
    private void UpdateStepIndicator()
    {
        Brush filled = (Brush)FindResource("BrandBrush");
        Brush numberOnCircle = (Brush)FindResource("WizardBannerTextBrush");
        Brush unfilled = (Brush)FindResource("MutedBrush");
        Brush labelDone = (Brush)FindResource("WizardTextBrush");
        Brush circlePanel = (Brush)FindResource("AppBackgroundBrush");

        Border[] circles = [StepCircle1, StepCircle2, StepCircle3, StepCircle4];
        TextBlock[] numbers = [StepNumber1, StepNumber2, StepNumber3, StepNumber4];
        TextBlock[] labels = [StepLabel1, StepLabel2, StepLabel3, StepLabel4];

        for (int index = 0; index < circles.Length; index++)
        {
            int step = index + 1;
            // True for completed steps and for the current step, so the circles fill in from 1 up
            // to _step. For example, on step 3, circles 1 to 3 are filled, and 1 and 2 show ticks.
            bool done = step <= _step;
            circles[index].Background = done ? filled : circlePanel;
            circles[index].BorderBrush = done ? filled : unfilled;
            numbers[index].Text = step < _step ? "✓" : step.ToString();
            numbers[index].Foreground = done ? numberOnCircle : unfilled;
            labels[index].Foreground = done ? labelDone : unfilled;
            labels[index].FontWeight = step == _step ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    private void Banner_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed. The window has no system title bar,
        // so the banner is the only way to drag it.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OpenChat()
    {
        string assistant = SelectedAssistant;
        try
        {
            // UseShellExecute hands the URL to the default browser. Without it, .NET would try to
            // run the URL as an executable.
            Process.Start(new ProcessStartInfo(PrintSetupOptions.ChatUrl(assistant).AbsoluteUri) { UseShellExecute = true });
            OpenedText.Text = $"{assistant} is opening in your browser. This window stays on top so you can follow along.";
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // A failure to launch is reported in the step text rather than thrown, so the wizard
            // can still advance to the paste steps.
            OpenedText.Text = $"{assistant} couldn't be opened automatically ({ex.Message}). Open it in your browser, then follow these steps.";
        }
    }

    private void CopyPicture()
    {
        // With no picture, the clipboard is left untouched and the status text is not changed.
        if (_picture is null) return;
        PictureStatus.Text = ClipboardWriter.TrySetImage(_picture)
            ? string.Empty
            : "The picture couldn't be copied. Click \"Copy picture again\".";
    }

    private void CopyPrompt()
    {
        // The prompt is built from the fields and assistant as they are now, so edits made after
        // an earlier copy are picked up.
        string prompt = SlicerPromptBuilder.Build(ReadFields(), _printer, _model, _properties, _otherModelCount);
        PromptPreview.Text = prompt;
        PromptStatus.Text = ClipboardWriter.TrySetText(prompt)
            ? string.Empty
            : "The prompt couldn't be copied. Click \"Copy prompt again\".";
    }

    private void CopyPicture_Click(object sender, RoutedEventArgs e)
    {
        CopyPicture();
        // An empty status means the copy succeeded. It is only filled in on a manual click, so the
        // automatic copy stays silent.
        if (_picture is not null && PictureStatus.Text.Length == 0) PictureStatus.Text = "Picture copied.";
    }

    private void CopyPrompt_Click(object sender, RoutedEventArgs e)
    {
        CopyPrompt();
        if (PromptStatus.Text.Length == 0) PromptStatus.Text = "Prompt copied.";
    }

    private void OpenAiAgain_Click(object sender, RoutedEventArgs e) => OpenChat();

    private void PlaceInCorner()
    {
        var area = SystemParameters.WorkArea;
        var owner = PlacementTarget;
        // The owner is used only when it is visible, not minimized, and has a presentation source;
        // otherwise the corner comes from the primary work area.
        if (owner is not null && owner.IsVisible && owner.WindowState != WindowState.Minimized &&
            PresentationSource.FromVisual(owner) is { CompositionTarget: { } presentation })
        {
            // The details dialog opens centred over the main window, which can sit on another
            // monitor, so the bottom-right corner is taken from the owner's own bounds.
            var bottomRight = presentation.TransformFromDevice.Transform(owner.PointToScreen(new Point(owner.ActualWidth, owner.ActualHeight)));
            // PointToScreen returns device pixels. TransformFromDevice converts them to
            // device-independent units, which Left and Top expect.
            var topLeft = presentation.TransformFromDevice.Transform(owner.PointToScreen(new Point(0, 0)));
            area = new Rect(topLeft, bottomRight);
        }

        // The anchor is inset 16 units from the corner. For example, a 1920×1040 area gives an
        // anchor at (1904, 1024).
        _bottomRightAnchor = new Point(area.Right - ScreenEdgeMargin, area.Bottom - ScreenEdgeMargin);
        _areaTopLeft = area.TopLeft;

        KeepAnchoredToCorner();
    }

    /// <summary>The bottom-right point the window should keep. Nothing moves the window
    /// except <see cref="KeepAnchoredToCorner"/>, so it always expands up and to the left.</summary>
    private Point? _bottomRightAnchor;
    private Point _areaTopLeft;

    private void KeepAnchoredToCorner()
    {
        if (_bottomRightAnchor is not { } bottomRight) return;
        // Clamped at the area's top-left so a window larger than the space above or to the left of
        // the anchor keeps its top-left corner visible, also on a monitor with negative coordinates.
        Left = Math.Max(_areaTopLeft.X, bottomRight.X - ActualWidth);
        Top = Math.Max(_areaTopLeft.Y, bottomRight.Y - ActualHeight);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // The fields are captured on every close path, including ✕, CLOSE, and DONE, so the caller
        // always gets the last entered settings.
        ConfirmedSent = SentConfirmedBox.IsChecked == true;
        Result = ReadFields();
        base.OnClosing(e);
    }
}

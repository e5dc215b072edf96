using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using ModelLibrary.App.Licensing;
using ModelLibrary.Core.Models;

namespace ModelLibrary.App;

public partial class MainWindow : ILibraryManagerHost
{
    /// <summary>
    /// Posts one preview load for the current selection. The list, the view model and the family
    /// correction each report the same change, so only the first call of a burst posts; the post
    /// remembers _selectionLoadVersion, and a bump before it runs (clearing the selection) drops it.
    /// </summary>
    private void ScheduleSelectedModelsLoad()
    {
        if (_selectionLoadScheduled)
        {
            return;
        }

        _selectionLoadScheduled = true;
        int version = _selectionLoadVersion;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
        {
            _selectionLoadScheduled = false;
            if (version == _selectionLoadVersion)
            {
                await LoadSelectionPreviewAsync();
            }
        }));
    }

    /// <summary>
    /// Shows the selection in the view its family needs: 3D models in the viewport, PDFs, images
    /// and SVG in the web view, a video in the player, and an embroidery design in its viewer.
    /// The selection holds one family only (EnforceSingleFormatFamily), and the primary item
    /// decides it.
    /// </summary>
    private async Task LoadSelectionPreviewAsync()
    {
        var models = ModelList.SelectedItems.OfType<ModelItem>().ToList();
        ModelItem? primary = _viewModel.SelectedModel ?? models.FirstOrDefault();
        if (primary is not null && !models.Contains(primary))
        {
            models.Insert(0, primary);
        }

        // The view model announces the same selection again after a filter change; the preview
        // then stays as it is.
        if (primary is not null
            && string.Equals(primary.FilePath, _loadedPrimaryPath, StringComparison.OrdinalIgnoreCase)
            && (FormatFamily(primary) != "model" || models.SequenceEqual(_loadedModels)))
        {
            return;
        }

        UpdateDetailsForFormat(primary);
        if (primary is null || FormatFamily(primary) == "model")
        {
            HideVideoView();
            _openedEmbroideryPath = null;
            await LoadSelectedModelsAsync(models, primary, ++_selectionLoadVersion);
            return;
        }

        // The other families show one item outside the 3D view, so the plate is emptied and any
        // model load still running becomes stale.
        int version = ++_selectionLoadVersion;
        _loadedModels = [];
        _loadedPrimaryPath = primary.FilePath;
        SyncCategoryBox(primary);
        ModelPreview.ClearModel();
        SyncRemovedParts();
        UpdateWireframeApproximationHint();
        UpdateScaleControls(null);
        _viewModel.SetSelectedProperties([]);

        if (IsVideoFormat(primary))
        {
            HidePdfView();
            _openedEmbroideryPath = null;
            ShowVideoView(primary);
        }
        else if (IsEmbroideryFormat(primary))
        {
            HidePdfView();
            HideVideoView();
            ViewportHint.Text = "Embroidery designs open in the embroidery viewer";
            _openedEmbroideryPath = primary.FilePath;
            await OpenEmbroideryDesignsAsync([primary.FilePath]);
        }
        else
        {
            HideVideoView();
            _openedEmbroideryPath = null;
            await ShowPdfViewAsync(primary, version);
        }
    }

    /// <summary>
    /// Shows a PDF, image or SVG file in the web view and makes it the file that printing uses.
    /// The web view is set up on first use; a newer selection made meanwhile wins.
    /// </summary>
    private async Task ShowPdfViewAsync(ModelItem model, int version)
    {
        PdfView.Visibility = Visibility.Visible;
        try
        {
            if (!_pdfViewInitialized)
            {
                // The browser data lives beside the program's other settings, not beside the program.
                PdfView.CreationProperties ??= new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ModelLibrary",
                        "WebView2")
                };
                await PdfView.EnsureCoreWebView2Async();
                if (!_pdfViewInitialized)
                {
                    _pdfViewInitialized = true;
                    // The zoom the user picks carries over to the next file.
                    PdfView.ZoomFactorChanged += (_, _) => _pdfZoom = PdfView.ZoomFactor;
                    PdfView.NavigationCompleted += (_, _) => PdfView.ZoomFactor = _pdfZoom;
                }
            }

            if (version != _selectionLoadVersion)
            {
                return;
            }

            _loadedPdfPath = model.FilePath;
            PdfView.CoreWebView2.Navigate(new Uri(model.FilePath).AbsoluteUri);
            _viewModel.StatusText = "Showing " + model.Name + ".";
        }
        catch (Exception ex)
        {
            if (version != _selectionLoadVersion)
            {
                return;
            }

            _viewModel.StatusText = $"Could not show {model.Name}: {ex.Message}";
        }

        PrintTwoDimensionalButton.IsEnabled = PdfView.CoreWebView2 != null;
    }

    private void HidePdfView()
    {
        // A blank page releases the file the view had open.
        if (_loadedPdfPath is not null)
        {
            PdfView.CoreWebView2?.Navigate("about:blank");
        }

        _loadedPdfPath = null;
        PdfView.Visibility = Visibility.Collapsed;
        PrintTwoDimensionalButton.IsEnabled = false;
    }

    /// <summary>
    /// Opens a video in the player, paused on its first frame, with the seek slider following it.
    /// </summary>
    private void ShowVideoView(ModelItem model)
    {
        _videoPlaying = false;
        VideoPlayPauseButton.Content = "Play";
        VideoPlayer.Source = new Uri(model.FilePath);
        VideoView.Visibility = Visibility.Visible;
        VideoPlayer.Pause();
        _videoPositionTimer.Start();
        UpdateVideoPosition();
        _viewModel.StatusText = "Showing " + model.Name + ".";
    }

    private void HideVideoView()
    {
        _videoPositionTimer.Stop();
        VideoPlayer.Stop();
        VideoPlayer.Source = null;
        _videoPlaying = false;
        VideoPlayPauseButton.Content = "Play";
        VideoView.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Moves the seek slider to the playing position. The guard keeps the move from seeking, and
    /// the slider is left alone while the user drags it.
    /// </summary>
    private void UpdateVideoPosition()
    {
        if (VideoSeekSlider.IsMouseCaptureWithin)
        {
            return;
        }

        TimeSpan duration = VideoPlayer.NaturalDuration.HasTimeSpan ? VideoPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
        TimeSpan position = VideoPlayer.Position;
        _updatingVideoSeek = true;
        try
        {
            VideoSeekSlider.Maximum = Math.Max(1, duration.TotalSeconds);
            VideoSeekSlider.Value = Math.Min(position.TotalSeconds, VideoSeekSlider.Maximum);
        }
        finally
        {
            _updatingVideoSeek = false;
        }

        VideoTimeText.Text = $"{FormatVideoTime(position)} / {FormatVideoTime(duration)}";
    }

    private static string FormatVideoTime(TimeSpan time) =>
        time.ToString(time.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

    private void VideoSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingVideoSeek || VideoPlayer.Source is null)
        {
            return;
        }

        VideoPlayer.Position = TimeSpan.FromSeconds(e.NewValue);
    }

    private void VideoPlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (VideoPlayer.Source is null)
        {
            return;
        }

        if (_videoPlaying)
        {
            VideoPlayer.Pause();
        }
        else
        {
            VideoPlayer.Play();
        }

        _videoPlaying = !_videoPlaying;
        VideoPlayPauseButton.Content = _videoPlaying ? "Pause" : "Play";
    }

    private void VideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
    {
        // At its end the video waits at the start, ready to play again.
        VideoPlayer.Pause();
        VideoPlayer.Position = TimeSpan.Zero;
        _videoPlaying = false;
        VideoPlayPauseButton.Content = "Play";
        UpdateVideoPosition();
    }

    private void VideoPlayer_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        _videoPlaying = false;
        VideoPlayPauseButton.Content = "Play";
        _viewModel.StatusText = "Could not play the video: " + e.ErrorException.Message;
    }

    /// <summary>
    /// Shows the days left in the trial, counted from the stored trial without a server call. A
    /// paid licence hides it; while it shows, the display timer keeps the count current.
    /// </summary>
    private void UpdateTrialRemaining()
    {
        TrialAccessResult? access = _paidLicenseActive ? null : _trialManager.CachedAccess();
        if (access?.ExpiresAtUtc is null)
        {
            _trialDisplayTimer.Stop();
            TrialRemainingText.Visibility = Visibility.Collapsed;
            return;
        }

        int days = access.DaysRemaining(DateTimeOffset.UtcNow);
        TrialRemainingText.Text = days == 1 ? "Trial: 1 day left" : $"Trial: {days:N0} days left";
        TrialRemainingText.ToolTip = access.Message;
        TrialRemainingText.Visibility = Visibility.Visible;
        _trialDisplayTimer.Start();
    }
}

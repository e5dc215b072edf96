/*
 * Runs a duplicate scan over the given catalogued models when the window loads and lists the
 * resulting groups. The scan runs on the thread pool, and its progress updates are posted back
 * through a Progress object created on the UI thread. One cancellation source is shared by the
 * Cancel button and by closing the window. The _complete flag turns the Cancel button into a close
 * button once a result or a stop message is shown.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ModelLibrary.App.Native;
using ModelLibrary.App.Services;
using ModelLibrary.Core.Models;

namespace ModelLibrary.App;

/// <summary>Shows every currently catalogued model copy that another catalogued model duplicates.</summary>
public partial class DuplicateModelsWindow : Window
{
    private readonly IReadOnlyCollection<ModelItem> _models;
    private readonly DuplicateModelDetectionService _service = new();
    private readonly CancellationTokenSource _cancellation = new();
    private bool _complete;

    internal DuplicateModelsWindow(IReadOnlyCollection<ModelItem> models)
    {
        InitializeComponent();
        _models = models;
        WindowChrome.ApplyDarkTitleBar(this);
        Loaded += DuplicateModelsWindow_Loaded;
        // Closing the window mid-scan cancels the scan, so the await below returns to a window
        // that is already closed.
        Closed += (_, _) => _cancellation.Cancel();
    }

    private async void DuplicateModelsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        IProgress<DuplicateDetectionProgress> progress = new Progress<DuplicateDetectionProgress>(update =>
        {
            // A non-positive total makes the bar indeterminate, and the maximum is kept at least
            // 1. For example, Total 0 and Processed 5 give Maximum 1 and Value 1.
            ScanProgress.IsIndeterminate = update.Total <= 0;
            ScanProgress.Maximum = Math.Max(update.Total, 1);
            ScanProgress.Value = Math.Min(update.Processed, ScanProgress.Maximum);
            StatusText.Text = string.IsNullOrWhiteSpace(update.CurrentFile)
                ? update.Stage
                : $"{update.Stage} · {update.Processed:N0} of {update.Total:N0} · {update.CurrentFile}";
        });
        var result = await Task.Run(() => _service.Scan(_models, progress, _cancellation.Token));
        // After cancellation, whether from the button or from closing the window, the result is
        // dropped and the UI is left untouched.
        if (_cancellation.IsCancellationRequested)
            return;
        if (result.InterruptedBySafetyLimit)
        {
            FinishWithMessage("Duplicate scan stopped after reaching its safety limit.");
            return;
        }

        var groups = result.Groups
            .Select(group => new DuplicateModelGroupViewModel(group))
            .ToArray();
        GroupsList.ItemsSource = groups;
        // Counts every copy across all groups, not the number of groups.
        var copies = groups.Sum(group => group.Models.Count);
        StatusText.Text = groups.Length == 0
            ? "No duplicate catalogued models were found."
            : $"Found {copies:N0} catalogued model copies in {groups.Length:N0} groups.";
        EmptyText.Text = StatusText.Text;
        ScanProgress.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = groups.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _complete = true;
        CancelButton.Content = "CLOSE";
    }

    private void FinishWithMessage(string message)
    {
        StatusText.Text = message;
        EmptyText.Text = message;
        ScanProgress.Visibility = Visibility.Collapsed;
        EmptyText.Visibility = Visibility.Visible;
        _complete = true;
        CancelButton.Content = "CLOSE";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_complete)
        {
            Close();
            return;
        }
        CancelButton.IsEnabled = false;
        StatusText.Text = "Canceling duplicate scan...";
        _cancellation.Cancel();
    }

    private void OpenLocation_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the button's Tag is a path string to a file that still exists.
        if (sender is not Button { Tag: string path } || !File.Exists(path))
            return;
        // The /select switch opens the containing folder with the file highlighted.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    private void CopyPath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string path })
            Clipboard.SetText(path);
    }
}

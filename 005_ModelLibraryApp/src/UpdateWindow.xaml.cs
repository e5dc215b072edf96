/*
 * Shows an update check result and acts on the user's choice. Download is enabled only for an http
 * or https manifest address, and Skip only when a latest version was read. Download hands the
 * address to the shell, Skip records the version through the update manager, and both then close,
 * as Later does without recording anything.
 */
using System.Diagnostics;
using System.Windows;
using ModelLibrary.App.Native;
using ModelLibrary.App.Updates;

namespace ModelLibrary.App;

/// <summary>
/// Shows a newer release with its notes: download it, skip this version, or decide later.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateManager _updateManager;
    private readonly UpdateCheckResult _result;

    internal UpdateWindow(UpdateManager updateManager, UpdateCheckResult result)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _updateManager = updateManager;
        _result = result;
        VersionText.Text = result.Message;
        // CurrentVersion is normalized, so its build part is at least 0 and ToString(3) always has
        // three parts, e.g. 1.2 shows as 1.2.0.
        CurrentVersionText.Text = $"You have version {updateManager.CurrentVersion.ToString(3)}.";
        NotesBox.Text = string.IsNullOrWhiteSpace(result.Manifest?.Notes) ? "No release notes." : result.Manifest.Notes;
        DownloadButton.IsEnabled = DownloadUri() is not null;
        SkipButton.IsEnabled = result.LatestVersion is not null;
    }

    /// <summary>
    /// Only a web address is opened; anything else in the manifest is not a download.
    /// </summary>
    private Uri? DownloadUri()
        => Uri.TryCreate(_result.Manifest?.DownloadUrl, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                ? uri
                : null;

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        var uri = DownloadUri();
        if (uri is null) return;
        try
        {
            // The shell opens the address with its default handler; the window closes only once
            // that start succeeded.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            Close();
        }
        catch (Exception)
        {
            // On failure the window stays open and shows the address instead.
            StatusText.Text = "Could not open the download page. Visit " + uri.AbsoluteUri;
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        if (_result.LatestVersion is { } version)
            _updateManager.Skip(version);
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}

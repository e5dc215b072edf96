/*
 * Shows a license dialog where the user can activate a key, start a trial, deactivate this
 * computer or open the checkout page. The constructor picks the labels, the visible buttons and
 * the first status line from whether a local activation exists and whether a trial has started.
 * The caller reads the outcome from three flags together with DialogResult. Activating or choosing
 * a trial sets DialogResult true, while deactivating closes the window without setting it. SetBusy
 * locks the controls while an activation or deactivation call is awaited.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using ModelLibrary.App.Licensing;
using ModelLibrary.App.Native;

namespace ModelLibrary.App;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Read from application resources when the class is first used, so that resource must already
    /// be loaded by then.
    /// </summary>
    private static readonly Brush ActiveStatusBrush = (Brush)Application.Current.Resources["AccentBrush"];
    private static readonly Brush AttentionStatusBrush = new SolidColorBrush(Color.FromRgb(255, 141, 141));
    private readonly LicenseManager _licenseManager;
    private readonly TrialManager _trialManager;
    /// <summary>
    /// When set, Close returns an explicit false result instead of simply closing.
    /// </summary>
    private readonly bool _activationRequired;

    internal bool WasDeactivated { get; private set; }
    internal bool ActivatedPaidLicense { get; private set; }
    internal bool SelectedTrial { get; private set; }

    internal LicenseWindow(LicenseManager licenseManager, TrialManager trialManager, string? message = null, bool activationRequired = false)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _licenseManager = licenseManager;
        _trialManager = trialManager;
        _activationRequired = activationRequired;
        // The first-run wording appears only when activation is required and there is neither a
        // trial nor a local activation.
        if (activationRequired && !trialManager.HasStarted && !licenseManager.HasLocalActivation)
        {
            LicenseTitleText.Text = "Choose how to start";
            LicenseSubtitleText.Text = "Start a free trial or use your license key.";
            ActivateButton.Content = "USE EXISTING LICENSE KEY";
        }
        DeactivateButton.Visibility = licenseManager.HasLocalActivation ? Visibility.Visible : Visibility.Collapsed;
        // The trial button hides once a trial has started. An activated computer also hides it
        // unless a message was passed in.
        TrialButton.Visibility = trialManager.HasStarted || (licenseManager.HasLocalActivation && message == null)
            ? Visibility.Collapsed : Visibility.Visible;
        // Precedence: a passed message, then the activation note, then the trial's cached access
        // state, otherwise a blank status.
        if (message != null)
        {
            SetStatus(message, needsAttention: true);
        }
        else if (licenseManager.HasLocalActivation)
        {
            SetStatus("garsario is active on this computer. Moving to a different machine? Deactivate below first to free this activation, then activate again on the new computer.", needsAttention: false);
        }
        else if (trialManager.HasStarted)
        {
            var access = trialManager.CachedAccess();
            SetStatus(access.Message, needsAttention: !access.IsAllowed);
        }
        else
        {
            StatusText.Text = string.Empty;
        }
        Loaded += (_, _) => LicenseKeyBox.Focus();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        // SetBusy(true) shows a contacting message, and the result message then replaces it.
        var result = await _licenseManager.ActivateAsync(LicenseKeyBox.Text);
        SetBusy(false);
        SetStatus(result.Message, needsAttention: !result.Succeeded);
        if (result.Succeeded)
        {
            WasDeactivated = false;
            ActivatedPaidLicense = true;
            // Setting DialogResult closes the modal dialog with a true result.
            DialogResult = true;
        }
    }

    private void StartTrial_Click(object sender, RoutedEventArgs e)
    {
        SelectedTrial = true;
        DialogResult = true;
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("Deactivate garsario on this computer and free one activation?", "Deactivate garsario", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true);
        // The confirmation box above has no owner window, unlike the setup window's prompts.
        var deactivation = await _licenseManager.DeactivateAsync();
        SetBusy(false);
        SetStatus(deactivation.Message, needsAttention: !deactivation.Succeeded);
        if (deactivation.Succeeded)
        {
            WasDeactivated = true;
            // Closing without setting DialogResult makes a modal ShowDialog return false, so the
            // caller relies on WasDeactivated.
            Close();
        }
    }

    private void SetStatus(string text, bool needsAttention)
    {
        StatusText.Text = text;
        StatusText.Foreground = needsAttention ? AttentionStatusBrush : ActiveStatusBrush;
    }

    private void BuyLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the checkout URI in the default browser. If that
            // fails, the address is shown so the user can open it by hand.
            Process.Start(new ProcessStartInfo(DodoLicenseConfiguration.CheckoutUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception)
        {
            SetStatus("Could not open the checkout page. Visit " + DodoLicenseConfiguration.CheckoutUri.AbsoluteUri, needsAttention: true);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (_activationRequired)
        {
            // An explicit false result tells the caller no license choice was made.
            DialogResult = false;
            return;
        }
        Close();
    }

    private void SetBusy(bool busy)
    {
        ActivateButton.IsEnabled = !busy;
        TrialButton.IsEnabled = !busy;
        DeactivateButton.IsEnabled = !busy;
        LicenseKeyBox.IsEnabled = !busy;
        // Clearing busy leaves the status alone, because each caller sets its result message right
        // after.
        if (busy)
        {
            SetStatus("Contacting Dodo Payments…", false);
        }
    }
}

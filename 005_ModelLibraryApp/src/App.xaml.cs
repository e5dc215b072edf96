using System.Windows;
using ModelLibrary.App.Licensing;
using ModelLibrary.App.Security;

namespace ModelLibrary.App;

/// <summary>
/// Settles the licence or trial and the sign-in before the main window opens.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The dialogs come before the main window, so closing one of them must not end the
        // program; the main window takes over once it is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var licenseManager = LicenseManager.CreateDefault();
        var trialManager = TrialManager.CreateDefault();
        var credentials = new CredentialStore();

        var paidLicenseActive = false;
        string? message = null;
        if (!licenseManager.IsEnforced || licenseManager.HasLocalActivation)
        {
            var licenseAccess = await licenseManager.CheckAccessAsync();
            paidLicenseActive = licenseAccess.IsAllowed;
            message = paidLicenseActive ? null : licenseAccess.Message;
        }

        var startTrial = false;
        var trialRunning = false;
        if (!paidLicenseActive)
        {
            if (trialManager.HasStarted)
            {
                var trialAccess = await trialManager.CheckAccessAsync();
                trialRunning = trialAccess.IsAllowed;
                message = trialAccess.Message;
            }

            // Neither a licence nor a running trial allows access: the user activates a key or,
            // on a computer that never had a trial, chooses one. Declining ends the program.
            if (!trialRunning)
            {
                var licenseWindow = new LicenseWindow(licenseManager, trialManager, message, activationRequired: true);
                if (licenseWindow.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
                paidLicenseActive = licenseWindow.ActivatedPaidLicense;
                startTrial = !paidLicenseActive && licenseWindow.SelectedTrial;
            }
        }

        if (!credentials.HasRememberedLogin)
        {
            var loginWindow = new LoginWindow(credentials,
                startsTrialOnLogin: startTrial,
                paidLicenseActive: paidLicenseActive,
                activeTrialExpiresAtUtc: trialRunning ? trialManager.CachedAccess().ExpiresAtUtc : null);
            if (loginWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        if (startTrial)
        {
            var started = await trialManager.StartTrialAsync();
            if (!started.Succeeded)
            {
                MessageBox.Show(started.Message, "Free trial", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }
        }

        var mainWindow = new MainWindow(licenseManager, trialManager, paidLicenseActive);
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
    }
}

/*
 * Runs a modal login dialog with four paths: first-time login creation, sign-in, password reset
 * with a recovery code, and erasing the stored login. The constructor picks the starting layout
 * from whether the credential store is configured and from the trial and license flags.
 * Continue_Click chooses its branch from IsConfigured and _resetMode. Every successful branch then
 * tries to remember the login and sets DialogResult. While a trial is running, a one-minute timer
 * refreshes the countdown banner until the trial expires or the window closes.
 */
using System.Windows;
using System.Windows.Threading;
using ModelLibrary.App.Native;
using ModelLibrary.App.Security;

namespace ModelLibrary.App;

public partial class LoginWindow : Window
{
    private readonly CredentialStore _credentials;
    /// <summary>
    /// Null means no trial is running, and then the countdown banner and timer are never used.
    /// </summary>
    private readonly DateTimeOffset? _activeTrialExpiresAtUtc;
    private readonly DispatcherTimer _trialStatusTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// When true, Continue_Click resets the login with a recovery code instead of signing in.
    /// Reset_Click and ShowSignIn toggle this flag, and EraseLogin_Click clears it.
    /// </summary>
    private bool _resetMode;

    public LoginWindow(
        CredentialStore credentials,
        bool startsTrialOnLogin = false,
        bool paidLicenseActive = false,
        DateTimeOffset? activeTrialExpiresAtUtc = null)
    {
        InitializeComponent();
        WindowChrome.ApplyDarkTitleBar(this);
        _credentials = credentials;
        _activeTrialExpiresAtUtc = activeTrialExpiresAtUtc;
        Loaded += LoginWindow_Loaded;
        // The timer is stopped on close so its Tick handler no longer writes to controls after the
        // window is gone.
        Closed += (_, _) => _trialStatusTimer.Stop();
        _trialStatusTimer.Tick += (_, _) => UpdateTrialStatus();

        // An unconfigured store gets the creation layout. The confirm panel stays visible and
        // reset is hidden, because there is no recovery code yet.
        if (!credentials.IsConfigured)
        {
            TitleText.Text = "Create your library login";
            SubtitleText.Text = startsTrialOnLogin
                ? "Your 7-day trial starts when you create this login"
                : paidLicenseActive
                    ? "License active. Set a password for your library"
                    : "Set a password to protect your model collection";
            ResetButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            ConfirmPanel.Visibility = Visibility.Collapsed;

            // The stored username is filled in so that the Loaded handler moves focus straight to
            // the password box.
            UsernameBox.Text = credentials.GetUsername() ?? string.Empty;
            if (startsTrialOnLogin)
                SubtitleText.Text = "Your 7-day trial starts when you sign in";
            else if (paidLicenseActive)
                SubtitleText.Text = "License active. Sign in to your library";
        }

        // This check runs after the branches above, so a running trial replaces any subtitle they
        // set.
        if (activeTrialExpiresAtUtc is not null)
        {
            SubtitleText.Text = "Sign in to continue your free trial";
            TrialStatusBanner.Visibility = Visibility.Visible;
            UpdateTrialStatus();
            _trialStatusTimer.Start();
        }
        else if (startsTrialOnLogin)
        {
            TrialStatusBanner.Visibility = Visibility.Visible;
            TrialStatusText.Text = "FREE 7-DAY TRIAL";
            TrialExpiryText.Text = "Your seven days begin after you sign in.";
        }
    }

    private void UpdateTrialStatus()
    {
        if (_activeTrialExpiresAtUtc is null) return;
        // Remaining time is measured against UTC, matching the UTC expiry value, so local
        // time-zone changes do not shift it.
        var remaining = _activeTrialExpiresAtUtc.Value - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            TrialStatusText.Text = "FREE TRIAL ENDED";
            TrialExpiryText.Text = "Sign in to enter a license key.";
            _trialStatusTimer.Stop();
            return;
        }

        // Hours is only the hours part (0 to 23), not the total. For 2 days 5 hours 30 minutes
        // left, the banner reads "2d 5h left". For 3 hours 20 minutes it reads "3h 20m left". For
        // 30 seconds, TotalMinutes is 0.5, which rounds up to "1m left", and Math.Max keeps it
        // from showing 0.
        var wholeDays = (int)remaining.TotalDays;
        var remainingHours = remaining.Hours;
        TrialStatusText.Text = wholeDays > 0
            ? $"FREE TRIAL ACTIVE · {wholeDays}d {remainingHours}h left"
            : remainingHours > 0
                ? $"FREE TRIAL ACTIVE · {remainingHours}h {remaining.Minutes}m left"
                : $"FREE TRIAL ACTIVE · {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))}m left";
        TrialExpiryText.Text = $"Expires {_activeTrialExpiresAtUtc.Value.ToLocalTime():MMM d, yyyy 'at' h:mm tt}.";
    }

    private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Focus goes to the first field that still needs input: the username box when it is blank,
        // otherwise the password box.
        if (string.IsNullOrWhiteSpace(UsernameBox.Text))
            UsernameBox.Focus();
        else
            PasswordBox.Focus();
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordBox.Password;
        ErrorText.Text = string.Empty;

        // The username is trimmed before its length is checked, so " ab " becomes "ab" and is
        // rejected. The password is never trimmed.
        if (username.Length < 3)
        {
            ErrorText.Text = "Username must be at least 3 characters.";
            return;
        }

        // The checks run in order: length, then the confirmation match, then Create. Create is
        // only called with a valid, confirmed password. The recovery code is shown only after
        // Create succeeds.
        if (!_credentials.IsConfigured)
        {
            if (password.Length < 8)
            {
                ErrorText.Text = "Password must be at least 8 characters.";
                return;
            }
            if (password != ConfirmPasswordBox.Password)
            {
                ErrorText.Text = "Passwords do not match.";
                return;
            }
            if (!_credentials.Create(username, password, out var recoveryCode))
            {
                ErrorText.Text = "Could not create the local credentials.";
                return;
            }
            MessageBox.Show(
                "Save this recovery code somewhere safe:\n\n" + recoveryCode + "\n\nIt is required to reset your login.",
                "Recovery code", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (_resetMode)
        {
            if (password.Length < 8)
            {
                ErrorText.Text = "New password must be at least 8 characters.";
                return;
            }
            if (password != ConfirmPasswordBox.Password)
            {
                ErrorText.Text = "Passwords do not match.";
                return;
            }
            // The recovery code box text is passed as typed, without trimming. A successful reset
            // returns a new code, and the message tells the user the old one no longer works.
            if (!_credentials.ResetWithRecoveryCode(RecoveryCodeBox.Text, username, password, out var recoveryCode))
            {
                ErrorText.Text = "That recovery code is not valid for this login.";
                return;
            }
            MessageBox.Show(
                "Your login was reset. Your old recovery code no longer works.\n\nSave this new recovery code somewhere safe:\n\n" +
                recoveryCode + "\n\nIt is required to reset your login.",
                "New recovery code", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (!_credentials.Authenticate(username, password))
        {
            ErrorText.Text = "Username or password is incorrect.";
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        // Create, reset and sign-in all reach this point on success. A failure to remember the PC
        // only shows a warning and does not cancel the login.
        try
        {
            _credentials.RememberLogin(username);
        }
        catch (Exception)
        {
            MessageBox.Show(
                "You are signed in, but garsario could not remember this PC. You will be asked to sign in next time.",
                "garsario", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The same button switches into reset mode and back to sign-in, depending on _resetMode.
        if (_resetMode)
        {
            ShowSignIn();
            return;
        }

        _resetMode = true;
        TitleText.Text = "Reset your login";
        SubtitleText.Text = "Enter your recovery code and choose a new password";
        RecoveryPanel.Visibility = Visibility.Visible;
        ConfirmPanel.Visibility = Visibility.Visible;
        ResetButton.Content = "BACK TO SIGN IN";
        // The erase option is shown only in reset mode, as a way out for users who no longer have
        // their recovery code.
        EraseLoginButton.Visibility = Visibility.Visible;
        PasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        RecoveryCodeBox.Clear();
        ErrorText.Text = string.Empty;
        RecoveryCodeBox.Focus();
    }

    private void ShowSignIn()
    {
        _resetMode = false;
        TitleText.Text = "Welcome back";
        SubtitleText.Text = "Sign in to your model library";
        RecoveryPanel.Visibility = Visibility.Collapsed;
        ConfirmPanel.Visibility = Visibility.Collapsed;
        ResetButton.Content = "RESET LOGIN";
        EraseLoginButton.Visibility = Visibility.Collapsed;
        PasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        RecoveryCodeBox.Clear();
        ErrorText.Text = string.Empty;
        PasswordBox.Focus();
    }

    private void EraseLogin_Click(object sender, RoutedEventArgs e)
    {
        // No is the default button, so pressing Enter does not erase the login.
        var confirmed = MessageBox.Show(
            "Without the recovery code, the only option is to erase the garsario login on this PC and create a new one.\n\n" +
            "Your username and password are deleted. Your models, library list and license are not affected.\n\n" +
            "Erase the login?",
            "Erase login", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirmed != MessageBoxResult.Yes) return;

        try
        {
            // The creation layout is applied only after Reset returns without throwing. If it
            // throws, the dialog stays in reset mode and shows the exception message.
            // Continue_Click still chooses its branch from IsConfigured, not from this layout.
            _credentials.Reset();
            _resetMode = false;
            TitleText.Text = "Create your library login";
            SubtitleText.Text = "Set a password to protect your model collection";
            RecoveryPanel.Visibility = Visibility.Collapsed;
            ConfirmPanel.Visibility = Visibility.Visible;
            ResetButton.Content = "RESET LOGIN";
            // The reset button is hidden because a new login has no recovery code until it is
            // created.
            ResetButton.Visibility = Visibility.Collapsed;
            EraseLoginButton.Visibility = Visibility.Collapsed;
            UsernameBox.Clear();
            PasswordBox.Clear();
            ConfirmPasswordBox.Clear();
            RecoveryCodeBox.Clear();
            ErrorText.Text = "Create a new login to continue.";
            UsernameBox.Focus();
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Could not erase the login: " + ex.Message;
        }
    }
}

/*
 * Asks the user to re-enter their password before the library is reset. The caller passes the item
 * count to display and a check that decides whether the typed password is accepted. The dialog
 * ends with true only after that check passes, and with false on cancel.
 */
namespace ModelLibrary.App;

using System;
using System.Windows;
using System.Windows.Controls;

/// <summary>Confirms, with the user's password, that resetting the library is intended.</summary>
public partial class ResetLibraryDialog : Window
{
    private readonly Func<string, bool> _isAuthorized;

    public ResetLibraryDialog(int indexedItemCount, Func<string, bool> isAuthorized)
    {
        InitializeComponent();
        ModelLibrary.App.Native.WindowChrome.ApplyDarkTitleBar(this);
        _isAuthorized = isAuthorized;
        // N0 groups thousands, and the plural is dropped only for exactly one: 1 gives "1 item",
        // and 1234 gives "1,234 items".
        IndexedItemsText.Text = $"• {indexedItemCount:N0} item{(indexedItemCount == 1 ? "" : "s")} currently in the garsario library list";

        PasswordInput.PasswordChanged += (_, _) =>
        {
            // Reset stays disabled while the box is empty, and any edit hides the previous
            // rejection message.
            ResetButton.IsEnabled = PasswordInput.Password.Length > 0;
            ErrorText.Visibility = Visibility.Collapsed;
        };
        Loaded += (_, _) => PasswordInput.Focus();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (PasswordInput.Password.Length == 0) return;
        if (!_isAuthorized(PasswordInput.Password))
        {
            // A rejected password is cleared so it must be retyped, and the dialog stays open
            // because no DialogResult is set.
            PasswordInput.Clear();
            ErrorText.Text = "That isn't your garsario password. Nothing was reset.";
            ErrorText.Visibility = Visibility.Visible;
            PasswordInput.Focus();
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

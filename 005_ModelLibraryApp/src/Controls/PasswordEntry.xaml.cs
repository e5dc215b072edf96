/*
 * Keeps a masked password box and a plain text box holding the same password, with a toggle
 * choosing which one is shown. The masked box holds the value that Password reads. Edits are
 * copied between the boxes only while the password is revealed. A shared flag stops a copied value
 * from echoing back. Unloading, becoming hidden and setting Password each turn the reveal toggle
 * off.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ModelLibrary.App.Controls;

public partial class PasswordEntry : UserControl
{
    /// <summary>
    /// Set while one box is written from the other, so the change event that write raises in the
    /// target box returns early instead of copying the value straight back.
    /// </summary>
    private bool _synchronizing;

    public PasswordEntry()
    {
        InitializeComponent();
        Unloaded += (_, _) => HidePassword();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                HidePassword();
            }
        };
    }

    public string Password
    {
        get => MaskedPassword.Password;
        set
        {
            // Reveal is switched off before the new value goes in, so a value set from code lands
            // with the toggle unchecked.
            HidePassword();
            MaskedPassword.Password = value ?? string.Empty;
        }
    }

    public event EventHandler? PasswordChanged;

    public void Clear()
    {
        Password = string.Empty;
    }

    /// <summary>
    /// Focuses whichever box the toggle says is showing, instead of the user control itself.
    /// </summary>
    public bool Focus()
    {
        return RevealToggle.IsChecked == true
            ? VisiblePassword.Focus()
            : MaskedPassword.Focus();
    }

    private void HidePassword()
    {
        RevealToggle.IsChecked = false;
    }

    private void MaskedPassword_Changed(object sender, RoutedEventArgs e)
    {
        // Raised ahead of the guard, so listeners hear of every change to the masked box,
        // including ones copied in from the plain box.
        PasswordChanged?.Invoke(this, EventArgs.Empty);

        // Named elements can still be null while the XAML is loading, and this handler may already
        // fire then.
        if (_synchronizing || RevealToggle is null || VisiblePassword is null)
        {
            return;
        }

        _synchronizing = true;
        try
        {
            // While hidden, the plain box is kept empty, so the password only sits in plain text
            // during reveal.
            VisiblePassword.Text = RevealToggle.IsChecked == true
                ? MaskedPassword.Password
                : string.Empty;
        }
        finally
        {
            _synchronizing = false;
        }
    }

    private void VisiblePassword_Changed(object sender, TextChangedEventArgs e)
    {
        // Plain-box edits count only while revealed; otherwise that box is just being cleared or
        // filled by this control.
        if (_synchronizing || RevealToggle?.IsChecked != true)
        {
            return;
        }

        _synchronizing = true;
        try
        {
            MaskedPassword.Password = VisiblePassword.Text;
        }
        finally
        {
            _synchronizing = false;
        }
    }

    private void RevealToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (MaskedPassword is null || VisiblePassword is null)
        {
            return;
        }

        var visible = RevealToggle.IsChecked == true;
        // Guarded so filling or clearing the plain box here does not run VisiblePassword_Changed
        // and write back into the masked box.
        _synchronizing = true;
        try
        {
            VisiblePassword.Text = visible ? MaskedPassword.Password : string.Empty;
            VisiblePassword.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            MaskedPassword.Visibility = visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        finally
        {
            _synchronizing = false;
        }

        if (visible)
        {
            VisiblePassword.Focus();
            // The caret goes to the end so typing continues after the existing characters.
            VisiblePassword.CaretIndex = VisiblePassword.Text.Length;
        }
        else
        {
            MaskedPassword.Focus();
        }
    }
}

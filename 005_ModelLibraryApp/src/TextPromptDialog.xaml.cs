/*
 * Shows a modal prompt with a pre-filled single-line box. The caller reads InputText after
 * ShowDialog returns true, which OK or Enter sets. Cancel or Escape sets false.
 */
namespace ModelLibrary.App;

using System.Windows;
using System.Windows.Input;

/// <summary>A minimal modal single-line text prompt (window title, prompt, pre-filled box, OK/Cancel).</summary>
public partial class TextPromptDialog : Window
{
    public string InputText => InputBox.Text;

    public TextPromptDialog(string title, string prompt, string initialValue)
    {
        InitializeComponent();
        ModelLibrary.App.Native.WindowChrome.ApplyDarkTitleBar(this);
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = initialValue;
        // Focusing and selecting everything once the window has loaded means typing replaces the
        // initial value straight away.
        Loaded += (_, _) =>
        {
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) DialogResult = true;
        else if (e.Key == Key.Escape) DialogResult = false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

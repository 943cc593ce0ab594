/*
 * Modal password dialog: Ask opens it over an owner window and returns the typed text only when OK
 * sets DialogResult true; Cancel or closing the window gives null.
 */
using System.Windows;

namespace OmniBackup.App.Views;

public partial class PasswordPrompt : Window
{
    public string? Password { get; private set; }
    public PasswordPrompt(string? hint = null)
    {
        InitializeComponent();
        if (!string.IsNullOrEmpty(hint)) HintText.Text = hint;
        // Focus waits for Loaded, so typing goes straight into the password box once the window is
        // shown.
        Loaded += (_, _) => PwBox.Focus();
    }
    public static string? Ask(Window owner, string? hint = null)
    {
        var dlg = new PasswordPrompt(hint) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg.Password : null;
    }
    private void OnOk(object sender, RoutedEventArgs e) { Password = PwBox.Password; DialogResult = true; }
    private void OnCancel(object sender, RoutedEventArgs e) { DialogResult = false; }
}

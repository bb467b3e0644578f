/*
 * Asks for a protected peer's password or, through Authorize, for none; either button closes with
 * a true result, and only ChosenPassword being null tells the two apart.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalviTo;

/// <summary>
/// Asks for the control password of a point that requires one.
/// </summary>
public partial class PasswordDialog : Window
{
    public string? ChosenPassword { get; private set; }
    public bool Remember { get; private set; }

    public PasswordDialog(string peerName, string? problem)
    {
        InitializeComponent();
        Prompt.Text = $"\"{peerName}\" is protected by a password. Enter it, or ask the person " +
                      $"at that computer to authorize you.";
        if (problem != null)
        {
            Problem.Text = problem;
            Problem.Visibility = Visibility.Visible;
        }
        Loaded += (_, _) => Password.Focus();
    }

    private void Connect_Click(object? sender, RoutedEventArgs e)
    {
        // An empty box leaves the dialog open, so Connect never returns without a password.
        if (Password.Password.Length == 0) return;
        ChosenPassword = Password.Password;
        Remember = RememberBox.IsChecked == true;
        DialogResult = true;
    }

    private void Authorize_Click(object? sender, RoutedEventArgs e)
    {
        // Remember keeps its default of false on this path.
        ChosenPassword = null;
        DialogResult = true;
    }
}

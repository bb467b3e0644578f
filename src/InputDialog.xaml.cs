using System.Windows;

namespace GalviTo;

/// <summary>
/// Asks for one line of text, such as the name of a new folder.
/// </summary>
public partial class InputDialog : Window
{
    private InputDialog(string title, string prompt)
    {
        InitializeComponent();
        Title = title;
        Prompt.Text = prompt;
        Loaded += (_, _) => Answer.Focus();
    }

    /// <summary>The text entered, or null when the dialog was dismissed.</summary>
    public static string? Ask(Window owner, string title, string prompt)
    {
        var dialog = new InputDialog(title, prompt) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.Answer.Text.Trim() : null;
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        // An empty text keeps the dialog open; Cancel is the way out without one.
        if (Answer.Text.Trim().Length == 0) return;
        DialogResult = true;
    }
}

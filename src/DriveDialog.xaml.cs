/*
 * Lets the user share either all disks or a list of folders with the other computer, optionally
 * writable, starting from the previous choice. Add uses a folder picker and skips folders already
 * listed; Remove drops the selected ones. Share_Click builds a new DriveChoice and closes with
 * DialogResult true only when its Shares() is non-empty; otherwise it shows a message and the
 * dialog stays open.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GalviTo;

/// <summary>
/// Asks which of this computer's files the other one may work with.
/// </summary>
public partial class DriveDialog : Window
{
    /// <summary>
    /// Holds the passed last value until a successful Share, so a cancelled dialog still reports
    /// the previous choice.
    /// </summary>
    public DriveChoice Choice { get; private set; }

    public DriveDialog(string peerName, DriveChoice last)
    {
        InitializeComponent();
        Choice = last;
        Prompt.Text = $"\"{peerName}\" gets a drive with files of this computer, for as long as this session lasts.";

        foreach (var folder in last.Folders)
        {
            FoldersList.Items.Add(folder);
        }
        WritableBox.IsChecked = last.Writable;

        if (last.AllDisks)
        {
            AllDisksButton.IsChecked = true;
        }
        else
        {
            FoldersButton.IsChecked = true;
        }
    }

    private void What_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events also fire while the controls are built, before this is set.
        if (FoldersPanel is not null)
        {
            FoldersPanel.IsEnabled = FoldersButton.IsChecked == true;
        }
    }

    private void FoldersList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RemoveButton.IsEnabled = FoldersList.SelectedItems.Count > 0;

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Folder to share", Multiselect = true };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        foreach (var folder in dialog.FolderNames)
        {
            // The comparison ignores case, so "C:\Data" and "c:\data" count as one entry; a new
            // folder is checked only against items already listed.
            if (!FoldersList.Items.Cast<string>().Any(f => f.Equals(folder, StringComparison.OrdinalIgnoreCase)))
            {
                FoldersList.Items.Add(folder);
            }
        }
        // Hides an earlier "Add at least one folder" message once folders are added.
        Problem.Visibility = Visibility.Collapsed;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // The selection is copied first, because removing items changes SelectedItems while it is
        // being enumerated.
        foreach (var folder in FoldersList.SelectedItems.Cast<string>().ToList())
        {
            FoldersList.Items.Remove(folder);
        }
    }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        // Folders are kept even when all disks is chosen, so they are not lost in the returned
        // choice.
        var choice = new DriveChoice(
            AllDisksButton.IsChecked == true,
            FoldersList.Items.Cast<string>().ToList(),
            WritableBox.IsChecked == true);
        if (choice.Shares().Count == 0)
        {
            Problem.Text = choice.AllDisks
                ? "This computer has no disk that can be shared."
                : "Add at least one folder.";
            Problem.Visibility = Visibility.Visible;
            return;
        }
        Choice = choice;
        DialogResult = true;
    }
}

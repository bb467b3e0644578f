using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GalviTo;

/// <summary>
/// Shows the end of the service's log file and follows it while it grows.  If the file
/// cannot be read the window says so plainly.
/// </summary>
public partial class LogWindow : System.Windows.Window
{
    /// <summary>The last bytes of the file are shown, however long the log has grown.</summary>
    private const int MaxBytes = 512 * 1024;

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "galviTo", "logs");

    private static readonly string PreviousFile = Path.Combine(Folder, "service.old.log");

    /// <summary>The newest "service*.log" file, the rolled "service.old.log" left out.</summary>
    private static string LogFile
    {
        get
        {
            try
            {
                // "service*.log" also matches the rolled file, which is why it is excluded by
                // name. The newest file is chosen by last write time.
                var newest = new DirectoryInfo(Folder).GetFiles("service*.log")
                    .Where(f => f.Name != "service.old.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
                if (newest is not null) return newest.FullName;
            }
            catch (IOException) // the folder does not exist - the service has not started
            { }
            catch (UnauthorizedAccessException)
            { }
            // When nothing is found, the expected path is still returned so the window can name
            // it.
            return Path.Combine(Folder, "service.log");
        }
    }

    private readonly System.Windows.Threading.DispatcherTimer _timer;

    // What is on screen now, for the follow tick to skip an unchanged file.
    private long _shownLength = -1;
    private DateTime _shownWrite;

    public LogWindow()
    {
        InitializeComponent();
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => { if (FollowBox.IsChecked == true) Reload(force: false); };
        Loaded += (_, _) => { Reload(force: true); _timer.Start(); };
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>The last bytes of a file, the line the cut hit dropped.</summary>
    private static string ReadTail(string path, int maxBytes)
    {
        // Sharing write and delete lets the service keep appending to the file, or rotate it,
        // while it is open here.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // With a 2 MiB file, reading starts at byte 1,572,864. A file under 512 KiB is read whole.
        var start = Math.Max(0, stream.Length - maxBytes);
        stream.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        var text = reader.ReadToEnd();
        // The dropped first line also takes any UTF-8 character that the seek split.
        if (start > 0) // cut mid-line at the front
        {
            var cut = text.IndexOf('\n');
            if (cut >= 0) text = text[(cut + 1)..];
        }
        return text;
    }

    private void Reload(bool force)
    {
        try
        {
            var path = LogFile;
            if (!File.Exists(path))
            {
                InfoText.Text = "There is no log yet at " + path;
                LogText.Clear();
                // A length of -1 never matches a real file, so the first tick after the log
                // appears reloads it.
                _shownLength = -1;
                return;
            }
            var info = new FileInfo(path);
            // A file is reread only when its length or its write time differs from what is shown.
            if (!force && info.Length == _shownLength && info.LastWriteTimeUtc == _shownWrite) return;

            var shown = ReadTail(path, MaxBytes);

            // A start near the top of the new file is shown with the tail of the one it
            // rolled out of, as one continuous picture.
            if (info.Length < 16 * 1024 && File.Exists(PreviousFile))
                shown = ReadTail(PreviousFile, 64 * 1024) + "\n----- log rotated -----\n" + shown;

            LogText.Text = shown;
            LogText.CaretIndex = shown.Length; // the caret pins the view at the end
            LogText.ScrollToEnd();
            _shownLength = info.Length;
            _shownWrite = info.LastWriteTimeUtc;
            var noteEmpty = info.Length == 0 ? "The log is empty.  ·  " : "";
            InfoText.Text = $"{noteEmpty}{path}  ·  last written {info.LastWriteTime:yyyy-MM-dd HH:mm:ss}  ·  galviTo {Format.AppVersion}";
        }
        catch (UnauthorizedAccessException)
        {
            InfoText.Text = "Administrator rights are required to read the service log.";
        }
        catch (IOException e)
        {
            InfoText.Text = "The log could not be read: " + e.Message;
        }
    }

    private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => Reload(force: true);

    private void Copy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // If another program holds the clipboard, the copy is silently dropped.
        try { System.Windows.Clipboard.SetText(LogText.Text); }
        catch (COMException) { }
    }

    private void OpenFolder_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Folder + "\"") { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { }
    }
}

/*
 * Runs both panes of the file window. Local listings are read on a worker thread through Task.Run
 * and applied afterwards on the UI thread. Remote listings, folder creation and transfers go out
 * as JSON commands through the viewer, and their answers come back asynchronously through
 * HandleEvent, which the owner must call for every file event. The request ids for all of these
 * come from the viewer's shared counter. _localPath, _remotePath and _remoteLoaded decide which
 * buttons, drags and drops are allowed, and an empty path stands for the starting-points view
 * rather than a folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using WpfInput = System.Windows.Input;

namespace GalviTo
{
    /// <summary>
    /// Two-pane file manager: this computer on the left, the remote computer on
    /// the right, with uploads and downloads queued and executed by the host.
    /// </summary>
    /// <remarks>
    /// Both sides tag each navigation so that only the latest answer is shown:
    /// <see cref="_localGeneration"/> counts local navigations,
    /// <see cref="_remoteRequest"/> is stamped on the outgoing command and
    /// matched against the answer.
    /// </remarks>
    public partial class FileTransferWindow : Window
    {
        /// <summary>
        /// Private drag formats for drags that start in this window. A local drag carries a
        /// string[] of full paths, and a remote drag carries a FileItem[]. The local pane accepts
        /// only RemoteFormat, so files dragged in from Explorer can only be dropped on the remote
        /// pane.
        /// </summary>
        const string LocalFormat = "galviTo.LocalItems";
        const string RemoteFormat = "galviTo.RemoteItems";

        readonly ViewerWindow _viewer;
        readonly ObservableCollection<TransferItem> _transfers = new();
        /// <summary>
        /// Callbacks waiting for an "fs_done" answer, keyed by request id. Only folder creation
        /// registers here. An entry is removed when its answer arrives, so a repeated answer with
        /// the same id is ignored.
        /// </summary>
        readonly Dictionary<int, Action<string?>> _pendingDone = new();

        /// <summary>
        /// Empty means the starting-points view. While a pane's path is empty, uploads into it,
        /// downloads into it, new folders and drags from it are all refused.
        /// </summary>
        string _localPath = "";
        string _remotePath = "";
        /// <summary>
        /// Goes up by one on each local navigation. A listing that finishes after a newer
        /// navigation has started sees a different value and is thrown away.
        /// </summary>
        int _localGeneration;
        /// <summary>
        /// Id of the latest "fs_list" command. Listing answers that carry any other id are dropped.
        /// </summary>
        int _remoteRequest;
        /// <summary>
        /// Becomes true after the first successful remote listing. Until then Send and Receive stay
        /// disabled, and a failed listing empties the remote list.
        /// </summary>
        bool _remoteLoaded;
        bool _allowClose;
        /// <summary>
        /// Mouse-down position relative to the window, and whether that press landed on a row. A
        /// drag starts only from a row, and only after the pointer moves past the system drag
        /// distance.
        /// </summary>
        Point _dragStart;
        bool _dragCandidate;

        public FileTransferWindow(ViewerWindow viewer, string remoteName)
        {
            InitializeComponent();
            _viewer = viewer;
            Owner = viewer;
            Title = "Files - " + remoteName;
            RemoteTitle.Text = remoteName;
            TransferList.ItemsSource = _transfers;

            // The local pane opens at StartFolder, while the remote pane opens at its starting
            // points ("").
            Loaded += (_, _) =>
            {
                NavigateLocal(StartFolder());
                NavigateRemote("");
            };
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing only hides the window; ForceClose discards it.
            if (!_allowClose)
            {
                // The instance is kept, together with its transfer list and pending callbacks, so
                // showing it again restores the same state.
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        /// <summary>Closes the window for good instead of hiding it.</summary>
        public void ForceClose()
        {
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Tries Downloads under the user profile first, then Documents, and otherwise returns "".
        /// The profile length check matters: without it, an empty profile would make Path.Combine
        /// return the relative path "Downloads", which would be resolved against the current
        /// directory.
        /// </summary>
        static string StartFolder()
        {
            try
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string downloads = Path.Combine(profile, "Downloads");
                if (profile.Length > 0 && Directory.Exists(downloads))
                    return downloads;
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (docs.Length > 0 && Directory.Exists(docs))
                    return docs;
            }
            catch
            {
            }

            return ""; // this computer's starting points
        }

        /// <summary>
        /// On failure this returns whatever items were gathered together with the message.
        /// NavigateLocal ignores the items whenever the message is not null.
        /// </summary>
        static (List<FileItem> Items, string? Error) ListLocal(string path)
        {
            var items = new List<FileItem>();
            try
            {
                // The empty path: this computer's starting points and drives.
                if (path.Length == 0)
                {
                    // Desktop, Documents, Downloads and then every drive root are listed. Each
                    // entry uses its full path as both name and path, with a size and time of 0.
                    foreach (var sf in new[]
                        {
                            Environment.SpecialFolder.DesktopDirectory,
                            Environment.SpecialFolder.MyDocuments,
                        })
                    {
                        string p = Environment.GetFolderPath(sf);
                        if (p.Length > 0 && Directory.Exists(p))
                            items.Add(new FileItem(p, p, true, 0, 0));
                    }
                    string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                    if (Directory.Exists(downloads))
                        items.Add(new FileItem(downloads, downloads, true, 0, 0));
                    foreach (var drive in DriveInfo.GetDrives())
                        items.Add(new FileItem(drive.Name, drive.Name, true, 0, 0));

                    return (items, null);
                }

                var dir = new DirectoryInfo(path);
                // Each entry has its own try, so one unreadable entry is skipped without aborting
                // the whole listing.
                foreach (var v in dir.EnumerateFileSystemInfos())
                {
                    try
                    {
                        bool isDir = (v.Attributes & FileAttributes.Directory) != 0;
                        // The size is read only for files, through a cast to FileInfo. The
                        // modification time is stored as Unix seconds.
                        items.Add(new FileItem(
                            v.Name,
                            v.FullName,
                            isDir,
                            isDir ? 0 : ((FileInfo)v).Length,
                            new DateTimeOffset(v.LastWriteTimeUtc).ToUnixTimeSeconds()));
                    }
                    catch (IOException)
                    {
                        // Vanished between the listing and the stat.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
                // Folders come first, because true sorts before false when descending. Names are
                // then compared case-insensitively in the current culture. Remote entries get no
                // such sort and keep the order the host sends them in.
                items = items.OrderByDescending(i => i.IsDir).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

                return (items, null);
            }
            catch (UnauthorizedAccessException)
            {
                // The outer catches cover a folder that cannot be opened at all. For example, a
                // missing "Z:\nope" raises DirectoryNotFoundException, an IOException, and its
                // message is returned.
                return (items, "Access denied.");
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                return (items, ex.Message);
            }
        }

        /// <summary>
        /// Called on the UI thread, so the code after the await resumes there too and may touch
        /// controls. The listing itself runs on the thread pool.
        /// </summary>
        async void NavigateLocal(string path)
        {
            path = path.Trim();
            int generation = ++_localGeneration;
            LocalStatus.Text = "Loading...";
            (var items, string? error) = await Task.Run(() => ListLocal(path));
            // Example: the user opens A (generation 1) and then B (generation 2). If A's listing
            // finishes last, it sees 2, not 1, and returns.
            if (generation != _localGeneration)
                return; // a newer path superseded this one
            if (error != null)
            {
                LocalStatus.Text = path + ": " + error;
                LocalStatus.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
                // The status names the failed path, while the path box falls back to the folder
                // still listed, so a mistyped path does not stay in the box.
                LocalPathBox.Text = _localPath; // keep showing where the listing still shows
                return;
            }
            _localPath = path;
            LocalPathBox.Text = path;
            LocalList.ItemsSource = items;
            LocalStatus.Text = path.Length == 0 ? "This computer" : $"{items.Count} item(s)";
            LocalStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            UpdateButtons();
        }

        static string LocalParent(string path)
        {
            if (path.Length == 0)
                return "";
            try
            {
                // Example: "C:\Users\me\" trims to "C:\Users\me", giving "C:\Users". "C:\" trims
                // to "C:", which is too short, so the original "C:\" is passed in, its parent is
                // null, and the result is "".
                string trimmed = path.TrimEnd('\\', '/');
                // A drive root like "C:" or a UNC "\\host\share" goes back to the
                // starting points.
                string? parent = Path.GetDirectoryName(trimmed.Length > 2 ? trimmed : path);
                return parent ?? "";
            }
            catch (ArgumentException)
            {
                return "";
            }
        }

        void LocalUp_Click(object sender, RoutedEventArgs e) => NavigateLocal(LocalParent(_localPath));
        void LocalRefresh_Click(object sender, RoutedEventArgs e) => NavigateLocal(_localPath);

        void LocalPathBox_KeyDown(object sender, WpfInput.KeyEventArgs e)
        {
            if (e.Key == WpfInput.Key.Enter)
                NavigateLocal(LocalPathBox.Text);
        }

        void LocalList_DoubleClick(object sender, WpfInput.MouseButtonEventArgs e)
        {
            if (ItemAt(e.OriginalSource) is { IsDir: true } item)
                NavigateLocal(item.Path);
        }

        void LocalNewFolder_Click(object sender, RoutedEventArgs e)
        {
            // A folder can only be created inside a real folder. If the name already exists the
            // call succeeds anyway and the pane just lists again.
            if (_localPath.Length == 0)
                return;
            string? name = InputDialog.Ask(this, "New folder", "Name of the new folder on this computer:");
            if (name == null)
                return;
            try
            {
                Directory.CreateDirectory(Path.Combine(_localPath, name));
                NavigateLocal(_localPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                LocalStatus.Text = ex.Message;
                LocalStatus.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
            }
        }

        /// <summary>
        /// Example: "C:\" with "Data" gives "C:\Data". At the starting points (parent "") the name
        /// is used as it stands.
        /// </summary>
        static string RemoteChild(string parent, string name) =>
            parent.Length == 0 ? name : parent.TrimEnd('\\') + @"\" + name;

        /// <summary>
        /// The host uses Windows paths. Going up from "C:\" or from
        /// "\\host\share" reaches the starting points.
        /// </summary>
        static string RemoteParent(string path)
        {
            // Examples: "C:\Data" cuts to "C:", which gets its backslash back as "C:\". "C:\"
            // trims to "C:", has no backslash, and gives "". "\\host\share\dir" gives
            // "\\host\share". "\\host\share" gives "", because its first backslash after index 2
            // is also its last.
            string trimmed = path.TrimEnd('\\');
            int cut = trimmed.LastIndexOf('\\');
            if (cut < 0 || (trimmed.StartsWith(@"\\") && trimmed.IndexOf('\\', 2) == cut))
                return ""; // a drive root or a UNC share
            string parent = trimmed.Substring(0, cut);
            return parent.EndsWith(':') ? parent + @"\" : parent;
        }

        void NavigateRemote(string path)
        {
            path = path.Trim();
            // A new id replaces the previous one, so any older listing still on its way is ignored
            // when it arrives.
            _remoteRequest = _viewer.NextRequestId();
            RemoteStatus.Text = "Loading...";
            RemoteStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            _viewer.SendFileCommand(new JsonObject
            {
                ["cmd"] = "fs_list",
                ["request"] = _remoteRequest,
                ["path"] = path,
            });
        }

        void RemoteUp_Click(object sender, RoutedEventArgs e) => NavigateRemote(RemoteParent(_remotePath));
        void RemoteRefresh_Click(object sender, RoutedEventArgs e) => NavigateRemote(_remotePath);

        void RemotePathBox_KeyDown(object sender, WpfInput.KeyEventArgs e)
        {
            if (e.Key == WpfInput.Key.Enter)
                NavigateRemote(RemotePathBox.Text);
        }

        void RemoteList_DoubleClick(object sender, WpfInput.MouseButtonEventArgs e)
        {
            if (ItemAt(e.OriginalSource) is { IsDir: true } item)
                NavigateRemote(item.Path);
        }

        void RemoteNewFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_remotePath.Length == 0)
                return;
            string? name = InputDialog.Ask(this, "New folder", "Name of the new folder on the remote computer:");
            if (name == null)
                return;
            int id = _viewer.NextRequestId();
            // Remembers which folder was shown when the request was made. After success the pane
            // refreshes only if the user has not moved elsewhere in the meantime, but an error is
            // shown either way.
            string listed = _remotePath;
            _pendingDone[id] = error =>
            {
                if (error != null)
                {
                    RemoteStatus.Text = error;
                    RemoteStatus.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
                }
                else if (_remotePath == listed)
                    NavigateRemote(_remotePath);
            };
            _viewer.SendFileCommand(new JsonObject
            {
                ["cmd"] = "fs_mkdir",
                ["request"] = id,
                ["path"] = RemoteChild(_remotePath, name),
            });
        }

        /// <summary>Routes a "fs_listing"/"fs_done"/"transfer" event; requests not ours are ignored.</summary>
        public void HandleEvent(JsonNode node)
        {
            switch ((string?)node["event"])
            {
                case "fs_listing":
                    // Only the answer to the latest "fs_list" is used.
                    if ((int?)node["request"] != _remoteRequest)
                        break;
                    string path = (string?)node["path"] ?? "";
                    string? error = (string?)node["error"];
                    if (error != null)
                    {
                        RemoteStatus.Text = path.Length == 0 ? error : path + ": " + error;
                        RemoteStatus.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCriticalBrush");
                        RemotePathBox.Text = _remotePath;
                        // If no listing has ever succeeded, the list is emptied rather than left
                        // with nothing loaded behind a failed path.
                        if (!_remoteLoaded)
                            RemoteList.ItemsSource = null;
                        break;
                    }
                    var items = new List<FileItem>();
                    // A missing or non-array "entries" yields an empty folder that is still
                    // accepted. Null entries and entries without a name are skipped, and missing
                    // fields default to false or 0. Child paths are built from the answer's path,
                    // not from _remotePath.
                    if (node["entries"] is JsonArray entries)
                        foreach (var v in entries)
                        {
                            if (v == null)
                            {
                                continue;
                            }
                            string? name = (string?)v["name"];
                            if (name is { Length: > 0 })
                                items.Add(new FileItem(name, RemoteChild(path, name),
                                    (bool?)v["is_dir"] ?? false, (long?)v["size"] ?? 0, (long?)v["modified"] ?? 0));
                        }
                    _remoteLoaded = true;
                    // The host's spelling of the path becomes the current path.
                    _remotePath = path;
                    RemotePathBox.Text = path;
                    RemoteList.ItemsSource = items;
                    RemoteStatus.Text = path.Length == 0 ? "Starting points of the remote computer" : $"{items.Count} item(s)";
                    RemoteStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                    UpdateButtons();
                    break;

                case "fs_done":
                    // mkdir answers; uploads and downloads report through their
                    // transfer entry instead.
                    if ((int?)node["request"] is not { } doneId)
                        break;
                    // Remove both finds and drops the callback, so each callback runs at most
                    // once.
                    if (!_pendingDone.Remove(doneId, out var done))
                        break;
                    done((string?)node["error"]);
                    break;

                case "transfer":
                    if ((int?)node["transfer"] is not { } id)
                        break;
                    var item = _transfers.FirstOrDefault(t => t.Id == id);
                    if (item == null)
                        break;
                    // Comparing with the state before the update makes the refresh happen only
                    // once, when the transfer first finishes. The refresh uses that pane's current
                    // path, which may no longer be the transfer's destination.
                    bool wasFinished = item.Finished;
                    item.Update(node);
                    if (item.Finished && !wasFinished)
                    {
                        // Refresh the pane the files went to.
                        if (item.Upload)
                            NavigateRemote(_remotePath);
                        else
                            NavigateLocal(_localPath);
                    }
                    UpdateButtons();
                    break;
            }
        }

        /// <summary>
        /// Does nothing while the remote pane shows its starting points. The row name is the last
        /// part of the path with trailing slashes removed, and paths that give no name are skipped.
        /// </summary>
        void Upload(IEnumerable<string> localPaths)
        {
            if (_remotePath.Length == 0)
                return;
            foreach (string path in localPaths)
            {
                string name = Path.GetFileName(path.TrimEnd('\\', '/'));
                if (name.Length == 0)
                    continue;
                int id = _viewer.NextRequestId();
                // The newest transfer goes to the top. Its id comes from the same counter as
                // request ids, and later "transfer" events are matched against it.
                _transfers.Insert(0, new TransferItem(id, name, upload: true));
                _viewer.SendFileCommand(new JsonObject
                {
                    ["cmd"] = "upload",
                    ["transfer"] = id,
                    ["local"] = path,
                    ["remote_dir"] = _remotePath,
                });
            }
        }

        /// <summary>
        /// Does nothing while the local pane shows its starting points. "is_dir" tells the host
        /// whether the remote entry is a folder.
        /// </summary>
        void Download(IEnumerable<FileItem> remoteItems)
        {
            if (_localPath.Length == 0)
                return;
            foreach (var item in remoteItems)
            {
                int id = _viewer.NextRequestId();
                _transfers.Insert(0, new TransferItem(id, item.Name, upload: false));
                _viewer.SendFileCommand(new JsonObject
                {
                    ["cmd"] = "download",
                    ["transfer"] = id,
                    ["remote"] = item.Path,
                    ["is_dir"] = item.IsDir,
                    ["local_dir"] = _localPath,
                });
            }
        }

        void Send_Click(object sender, RoutedEventArgs e) =>
            Upload(LocalList.SelectedItems.Cast<FileItem>().Select(i => i.Path).ToList());

        void Receive_Click(object sender, RoutedEventArgs e) =>
            Download(RemoteList.SelectedItems.Cast<FileItem>().ToList());

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Only a selected transfer that has not finished can be cancelled. It is marked as
            // cancelling locally, and its final state arrives later in a "transfer" event.
            if (TransferList.SelectedItem is not TransferItem item || item.Finished)
                return;
            item.MarkCancelling();
            _viewer.SendFileCommand(new JsonObject
            {
                ["cmd"] = "cancel_transfer",
                ["transfer"] = item.Id,
            });
        }

        void ClearFinished_Click(object sender, RoutedEventArgs e)
        {
            // ToList is needed because removing items while enumerating the collection itself
            // would throw.
            foreach (var item in _transfers.Where(t => t.Finished).ToList())
                _transfers.Remove(item);
            UpdateButtons();
        }

        void TransferList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();
        void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

        void UpdateButtons()
        {
            // Send and Receive need both panes inside real folders, the remote pane loaded, and at
            // least one row selected in the source pane.
            bool haveLocal = _localPath.Length > 0;
            bool haveRemote = _remoteLoaded && _remotePath.Length > 0;
            SendButton.IsEnabled = haveLocal && haveRemote && LocalList.SelectedItems.Count > 0;
            ReceiveButton.IsEnabled = haveLocal && haveRemote && RemoteList.SelectedItems.Count > 0;
            LocalUpButton.IsEnabled = haveLocal;
            RemoteUpButton.IsEnabled = _remotePath.Length > 0;
            LocalNewFolderButton.IsEnabled = haveLocal;
            RemoteNewFolderButton.IsEnabled = haveRemote;
            CancelButton.IsEnabled = TransferList.SelectedItem is TransferItem { Finished: false };
        }

        /// <summary>The file row under an event source, or null outside the rows.</summary>
        static FileItem? ItemAt(object source)
        {
            // Walks up from the clicked element to its ListViewItem. Visual and Visual3D parents
            // are found through the visual tree, and other elements, such as text content
            // elements, through the logical tree. A click on a header or on empty space reaches
            // null.
            DependencyObject? d = source as DependencyObject;
            while (d != null && d is not ListViewItem)
            {
                d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }

            return ((ListViewItem?)d)?.Content as FileItem;
        }

        void List_PreviewMouseLeftButtonDown(object sender, WpfInput.MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(this);
            _dragCandidate = ItemAt(e.OriginalSource) != null;
        }

        bool DragStarted(WpfInput.MouseEventArgs e)
        {
            // Returns true at most once per press, because it clears _dragCandidate.
            if (!_dragCandidate || e.LeftButton != WpfInput.MouseButtonState.Pressed)
                return false;
            var delta = e.GetPosition(this) - _dragStart;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
                return false;
            _dragCandidate = false;
            return true;
        }

        void LocalList_MouseMove(object sender, WpfInput.MouseEventArgs e)
        {
            if (_localPath.Length == 0 || !DragStarted(e) || LocalList.SelectedItems.Count == 0)
                return;
            string[] paths = LocalList.SelectedItems.Cast<FileItem>().Select(i => i.Path).ToArray();
            // The local payload is the selected full paths, read back by RemoteList_Drop.
            DragDrop.DoDragDrop(LocalList, new DataObject(LocalFormat, paths), DragDropEffects.Copy);
        }

        void RemoteList_MouseMove(object sender, WpfInput.MouseEventArgs e)
        {
            if (_remotePath.Length == 0 || !DragStarted(e) || RemoteList.SelectedItems.Count == 0)
                return;
            var items = RemoteList.SelectedItems.Cast<FileItem>().ToArray();
            // The FileItem array is read back by LocalList_Drop, which starts downloads from it.
            DragDrop.DoDragDrop(RemoteList, new DataObject(RemoteFormat, items), DragDropEffects.Copy);
        }

        void RemoteList_DragOver(object sender, DragEventArgs e)
        {
            // Accepts this window's local drags and Explorer file drops, but only while the remote
            // pane shows a loaded real folder.
            bool ok = _remoteLoaded && _remotePath.Length > 0 &&
                      (e.Data.GetDataPresent(LocalFormat) || e.Data.GetDataPresent(DataFormats.FileDrop));
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        void RemoteList_Drop(object sender, DragEventArgs e)
        {
            // Handled is set before the checks, so even a refused drop stops here.
            e.Handled = true;
            if (!_remoteLoaded || _remotePath.Length == 0)
                return;
            // Files dragged in from Explorer land here too.
            string[]? paths = e.Data.GetData(LocalFormat) as string[] ?? e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths is { Length: > 0 })
                Upload(paths);
        }

        void LocalList_DragOver(object sender, DragEventArgs e)
        {
            // Only drags from the remote pane are accepted, and only while the local pane shows a
            // real folder.
            e.Effects = _localPath.Length > 0 && e.Data.GetDataPresent(RemoteFormat)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        void LocalList_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (_localPath.Length == 0)
                return;
            // The pattern checks the payload type and that it is not empty in one step.
            if (e.Data.GetData(RemoteFormat) is FileItem[] { Length: > 0 } items)
                Download(items);
        }
    }
}

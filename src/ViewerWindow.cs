/*
 * Runs one remote-control session in a WPF window. It asks the local service to connect, opens a
 * native viewer on the pipe it returns, then turns the viewer's JSON events into changes on
 * screen. Local mouse, keyboard, clipboard and settings changes go back as JSON commands through
 * the same viewer. Decoded frames arrive through a callback and are routed by monitor id to the
 * main picture, to tiles on a wall, or to separate display windows, depending on the view mode. A
 * generation counter is passed to the viewer as its context, so callbacks from a viewer that has
 * since been closed are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalviTo;

/// <summary>
/// Displays one remote computer and sends this computer's input to it. The remote
/// computer is also able to end the session, and this window closes when it does.
/// </summary>
public partial class ViewerWindow
{
    /// <summary>
    /// Message the system posts to a window registered with AddClipboardFormatListener whenever the
    /// clipboard contents change; WindowProc watches for it.
    /// </summary>
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    /// <summary>
    /// Largest clipboard text sent to the remote computer, counted in UTF-8 bytes: 1 &lt;&lt; 20 is
    /// 1,048,576 bytes.
    /// </summary>
    private const int MaxClipboardBytes = 1 << 20;

    [DllImport("user32.dll")]
    private static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll")]
    private static extern bool RemoveClipboardFormatListener(nint window);

    /// <summary>A remote monitor's rectangle in the computer's shared coordinate plane.</summary>
    private sealed record LayoutRect(uint Id, int X, int Y, int Width, int Height);

    /// <summary>A remote monitor with the resolution it is sharing at.</summary>
    private sealed record RemoteMonitor(uint Id, string Name, int Width, int Height, bool Primary);

    /// <summary>One remote monitor's image on the wall, at its position.</summary>
    private sealed record Tile(uint Id, Image Image, MonitorSurface Surface)
    {
        /// <summary>
        /// Position and size of the tile's image on the Wall canvas in WPF units; ArrangeWall sets
        /// it, and LocateWall hit-tests the pointer against it.
        /// </summary>
        public Rect Bounds { get; set; }
    }

    /// <summary>Which of the three displays the session shows, and where each frame goes.</summary>
    private sealed record Route(uint? SingleMonitor, Dictionary<uint, MonitorSurface>? ByMonitor);

    /// <summary>
    /// The remote computer's point id, used for the connect request, saved passwords, remembered
    /// drive choices and version lookups.
    /// </summary>
    private readonly uint _target;
    private readonly string _name;
    /// <summary>
    /// Surface of the main Screen image; single mode draws into it, and so does the main display in
    /// windows mode.
    /// </summary>
    private readonly MonitorSurface _mainSurface;
    private readonly object _frameLock = new();
    /// <summary>
    /// Shared by every mouse-move handler, so moves from the main picture, the wall and the display
    /// windows together are sent at most once every 8 ms.
    /// </summary>
    private readonly Stopwatch _moveClock = Stopwatch.StartNew();

    /// <summary>
    /// The delegates handed to the native viewer are kept in fields, so they stay reachable by the
    /// garbage collector for as long as this window lives.
    /// </summary>
    private readonly Native.FrameCallback _frameCallback;
    private readonly Native.JsonCallback _eventCallback;
    /// <summary>
    /// Native viewer handle, zero when none is open; Send drops commands while it is zero.
    /// </summary>
    private nint _viewer;
    /// <summary>
    /// Incremented on every close and open. The value at open time is passed to the viewer as its
    /// context, and callbacks whose context differs are dropped.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True from the established event until the session restarts; mouse, keyboard, clipboard,
    /// drive and settings traffic all depend on it.
    /// </summary>
    private bool _established;
    /// <summary>
    /// Set once the window is failing or closing; events, frames and a StartSession still awaiting
    /// the service all stop when they see it.
    /// </summary>
    private bool _closing;
    private string _connectedText = "";
    /// <summary>
    /// Null before the session is established, then false until a path event reports otherwise;
    /// ShowConnection treats null as relayed.
    /// </summary>
    private bool? _direct;
    /// <summary>
    /// Message shown in the next password dialog, such as the number of attempts left; cleared when
    /// the session is established.
    /// </summary>
    private string? _problem;
    private KeyboardHook? _hook;
    /// <summary>
    /// Keys the hook has reported down and not yet up. Because it is a set, auto-repeated downs of
    /// one key are stored once.
    /// </summary>
    private readonly HashSet<(ushort Scancode, bool Extended)> _keysDown = [];
    /// <summary>
    /// Last clipboard text sent or received. WindowProc compares against it so text set from the
    /// remote computer is not sent straight back.
    /// </summary>
    private string? _lastClipboard;
    private ViewerPreferences _preferences = ViewerPreferences.Load();
    /// <summary>
    /// True while HandleMonitors refills the selector, so MonitorBox_SelectionChanged ignores the
    /// selection changes that causes.
    /// </summary>
    private bool _fillingMonitors;
    private nint _window;
    private string? _codec;
    /// <summary>
    /// True while ApplyPreferencesToControls sets the boxes, so VideoSetting_Changed does not save
    /// or send the values just loaded.
    /// </summary>
    private bool _loadingPreferences;
    private System.Windows.Input.Cursor? _remoteCursor;
    private bool _remoteCursorVisible = true;
    private ViewMode _mode;
    private Tile? _lastTile;
    /// <summary>
    /// Monitor id added to mouse commands from the main Screen; set only in windows mode, where the
    /// main window shows one display among several.
    /// </summary>
    private uint? _mainMonitor;

    /// <summary>How this session presents the remote computer's displays.</summary>
    private volatile Route _route = new(null, null);
    private List<RemoteMonitor> _monitors = [];
    private List<LayoutRect> _layout = [];
    private readonly List<Tile> _tiles = [];
    private readonly List<MonitorWindow> _monitorWindows = [];

    /// <summary>
    /// Wires the window events: the session starts once the window has loaded, the keyboard hook
    /// follows activation, and closing tears everything down.
    /// </summary>
    public ViewerWindow(uint target, string name)
    {
        InitializeComponent();
        _target = target;
        _name = name;
        _mainSurface = new MonitorSurface(Screen);
        _frameCallback = OnFrame;
        _eventCallback = OnEvent;
        Title = name + " (" + Format.PointId(target) + ") - galviTo";
        ApplyPreferencesToControls();

        // The Loaded handler awaits StartSession; service errors are caught there and shown
        // through Fail.
        Loaded += async (_, _) => await StartSession();
        Activated += (_, _) => UpdateHook();
        Deactivated += (_, _) => SessionWindowActivationChanged();
        Closing += (_, _) => _files?.ForceClose();
        Closed += (_, _) => Cleanup();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only from this point on, so the message hook and the clipboard
        // listener are registered here.
        _window = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(_window)?.AddHook(WindowProc);
        AddClipboardFormatListener(_window);
    }

    /// <summary>
    /// Used both for the first connect and to retry after a wrong password: it closes any previous
    /// viewer and resets session state before asking the service for a pipe.
    /// </summary>
    private async Task StartSession()
    {
        CloseViewer();
        _established = false;
        _direct = null;
        _codec = null;
        // _savedPasswordTried is not reset here, so a saved password is tried at most once per
        // window; _sentSavedPassword marks whether this attempt used it.
        _sentSavedPassword = false;
        _passwordToRemember = null;
        SetSingleMode(null);
        _layout = [];
        CadButton.IsEnabled = false;
        FilesButton.IsEnabled = false;
        ShowDrive(null, null);
        DriveButton.IsEnabled = false;
        SetRemoteCursor(null, true, false);
        StatusText.ToolTip = null;
        StatusText.Text = "Connecting to " + _name + "...";

        try
        {
            var started = await App.Service.Request(new JsonObject
            {
                ["cmd"] = "connect",
                ["target"] = _target,
            });
            // The window may have closed while the request was pending; no viewer is opened for a
            // window that is already closing.
            if (_closing) return;
            var pipe = (string)started!["pipe"]!;
            // Example: a fresh window starts at 0, CloseViewer makes it 1, this makes it 2, and
            // the viewer opens with context 2; callbacks from any earlier viewer carry a smaller
            // number.
            _generation++;
            _viewer = Native.gdesk_viewer_open(pipe, _frameCallback, _eventCallback, new nint(_generation));
        }
        catch (ServiceException exception)
        {
            // Service error codes become sentences; an unlisted code shows the exception's own
            // message.
            string message = exception.Code switch
            {
                "offline" => _name + " is offline.",
                "busy" => _name + " is being controlled by another computer.",
                "unknown_point" => "There is no computer with that ID in your organization.",
                "not_connected" or "service_unavailable" =>
                    "This computer is not connected to the server.",
                _ => exception.Message,
            };
            Fail(message);
        }
    }

    /// <summary>
    /// Bumping the generation even when no viewer is open means any callback still queued from an
    /// earlier viewer no longer matches.
    /// </summary>
    private void CloseViewer()
    {
        if (_viewer != nint.Zero)
        {
            Native.gdesk_viewer_close(_viewer);
            _viewer = nint.Zero;
        }
        _generation++;
    }

    private void Send(JsonObject command)
    {
        if (_viewer != nint.Zero) Native.gdesk_viewer_send(_viewer, command.ToJsonString());
    }

    /// <summary>
    /// Only the first failure is shown, because _closing is set before the message box and events
    /// arriving meanwhile are dropped. UpdateHook then sees _closing and removes the keyboard hook.
    /// </summary>
    private void Fail(string message)
    {
        if (_closing) return;
        _closing = true;
        CloseViewer();
        UpdateHook();
        MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }

    /// <summary>
    /// Parses on the calling thread and drops anything that is not valid JSON. The generation is
    /// read from the context here but compared on the UI thread, where _generation is changed.
    /// </summary>
    private void OnEvent(nint context, nint json)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(Native.Utf8(json)); }
        catch { return; }
        if (node is null) return;
        int generation = context.ToInt32();
        Dispatcher.BeginInvoke(() =>
        {
            if (generation != _generation || _closing) return;
            HandleEvent(node);
        });
    }

    /// <summary>
    /// async void because the wrong_password cases await StartSession; every other case completes
    /// synchronously.
    /// </summary>
    private async void HandleEvent(JsonNode node)
    {
        switch ((string?)node["event"])
        {
            case "offer":
                // The first offer in a window tries the saved password without asking. Later
                // offers, including the one after that password fails, show the dialog.
                if (!_savedPasswordTried)
                {
                    string? saved = RecentStore.Password(_target);
                    if (saved is not null)
                    {
                        _savedPasswordTried = true;
                        _sentSavedPassword = true;
                        StatusText.Text = "Checking the saved password...";
                        Send(new JsonObject { ["cmd"] = "choose", ["method"] = "password", ["password"] = saved });
                        break;
                    }
                }
                _savedPasswordTried = true;
                var dialog = new PasswordDialog(_name, _problem) { Owner = this };
                // Cancelling the dialog closes the window.
                if (dialog.ShowDialog() != true)
                {
                    Close();
                    break;
                }
                // A dialog result without a password means the user chose to have the person at
                // the remote computer authorize the connection.
                if (dialog.ChosenPassword is { } chosen)
                {
                    // The password is held until the session is established, and is saved only if
                    // the session was accepted by password.
                    _passwordToRemember = dialog.Remember ? chosen : null;
                    StatusText.Text = "Checking the password...";
                    Send(new JsonObject { ["cmd"] = "choose", ["method"] = "password", ["password"] = chosen });
                }
                else
                {
                    StatusText.Text = "Waiting for the person at " + _name +
                        " to authorize the connection (up to 60 seconds)...";
                    Send(new JsonObject { ["cmd"] = "choose", ["method"] = "authorize" });
                }
                break;

            case "established":
                _established = true;
                _problem = null;
                CadButton.IsEnabled = true;
                _connectedText = (string?)node["mode"] switch
                {
                    "password" => "Connected to " + _name + " (password)",
                    "authorized" => "Connected to " + _name + " (authorized by the local user)",
                    _ => "Connected to " + _name,
                };
                // The session is reported as relayed until a path event says it is direct.
                _direct = false;
                FilesButton.IsEnabled = true;
                ShowConnection();
                UpdateHook();
                RecentStore.Record(_target, _name,
                    (string?)node["mode"] == "password" ? _passwordToRemember : null);
                _passwordToRemember = null;
                SendVideoSettings();
                SendAudioSetting();
                OfferRememberedDrive();
                break;

            case "drive":
                DriveChanged((string?)node["drive"], (string?)node["error"]);
                break;

            case "video_info":
                // Known codec names are shown in a friendlier form; any other value is shown as it
                // came.
                _codec = (string?)node["codec"] switch { "h265" => "H.265", "h264" => "H.264", var other => other };
                ShowConnection();
                break;

            case "cursor":
                HandleCursor(node);
                break;

            case "fs_listing":
            case "fs_done":
            case "transfer":
                _files?.HandleEvent(node);
                break;

            case "path":
                _direct = (bool?)node["direct"] ?? false;
                ShowConnection();
                break;

            case "rejected":
                switch ((string?)node["reason"])
                {
                    case "locked_out":
                        // Example: 150 seconds gives 2 minutes. Anything under 120, including a
                        // missing value read as 60, gives 1.
                        int seconds = (int?)node["seconds"] ?? 60;
                        int minutes = Math.Max(1, seconds / 60);
                        Fail($"Too many wrong passwords. This computer is locked out of {_name} for about {minutes} more minute(s).");
                        break;
                    case "denied":
                        Fail("The person at " + _name + " rejected the connection.");
                        break;
                    case "timeout":
                        Fail("Nobody at " + _name + " answered the request. Without the password, someone must be at that computer to authorize you.");
                        break;
                    case "busy":
                        Fail(_name + " is being controlled by another computer.");
                        break;
                    // A rejected saved password is forgotten and the session restarts. Because
                    // _savedPasswordTried is already set, the next offer shows the dialog with
                    // this problem.
                    case "wrong_password" when _sentSavedPassword:
                        RecentStore.ForgetPassword(_target);
                        _problem = "The saved password is no longer valid.";
                        await StartSession();
                        break;
                    case "wrong_password":
                        // A missing attempts_left shows as 0.
                        _problem = $"Wrong password. Attempts left: {(int?)node["attempts_left"] ?? 0}.";
                        await StartSession();
                        break;
                    default:
                        Fail(_name + " refused the connection.");
                        break;
                }
                break;

            case "failed":
                Fail("The connection failed.\n\n" + (string?)node["message"]);
                break;

            case "monitors":
                HandleMonitors(node);
                break;

            case "monitor_layout":
                // Missing coordinates count as 0, and rectangles with no width or height are
                // dropped.
                _layout = node["monitors"]!.AsArray()
                    .Select(m => new LayoutRect((uint)m!["id"]!, (int?)m["x"] ?? 0, (int?)m["y"] ?? 0,
                                                (int?)m["width"] ?? 0, (int?)m["height"] ?? 0))
                    .Where(r => r.Width > 0 && r.Height > 0)
                    .ToList();
                ApplyLayout();
                break;

            case "clipboard":
                string text = (string?)node["text"] ?? "";
                _lastClipboard = text;
                // _lastClipboard is set first so the clipboard update this causes is not echoed
                // back; a COMException from the clipboard is ignored.
                try { Clipboard.SetText(text); } catch (COMException) { }
                break;

            case "video_error":
                StatusText.Text = "Video cannot be shown: " + (string?)node["message"];
                break;

            case "closed":
                // A close before the session was established is always reported as a lost
                // connection, whatever reason it carries.
                if (!_established)
                {
                    Fail("The connection to " + _name + " was lost.");
                }
                else
                {
                    string reason = (string?)node["reason"] switch
                    {
                        "LocalUserClosed" => "The session was ended by the person at " + _name + ".",
                        "Shutdown" => _name + " ended the session.",
                        "ControllerClosed" => "The session was closed.",
                        _ => "The connection to " + _name + " was lost.",
                    };
                    Fail(reason);
                }
                break;
        }
    }

    /// <summary>
    /// Sets the status bar: the connection text, whether the session is direct or relayed,
    /// and the codec once it is known, with a tooltip explaining how the session travels.
    /// </summary>
    private void ShowConnection()
    {
        // Nothing is written before the session is established, so the connecting and password
        // messages stay in the status bar.
        if (!_established) return;
        bool direct = _direct == true;
        string note = direct
            ? "The session travels directly between the two computers."
            : "The session travels through the server. It moves to a direct connection when one can be established.";
        string sentence = direct ? _connectedText + "  ·  Direct" : _connectedText + "  ·  Relayed";
        StatusText.Text = _codec is null ? sentence : sentence + "  ·  " + _codec;
        StatusText.ToolTip = note;
    }

    /// <summary>
    /// _closing is set first so frames and dispatched events arriving during teardown are dropped.
    /// The route is reset so no frame is sent to a tile or display window that is about to be
    /// removed.
    /// </summary>
    private void Cleanup()
    {
        _closing = true;
        _hook?.Dispose();
        _hook = null;
        if (_window != nint.Zero) RemoveClipboardFormatListener(_window);
        _files?.ForceClose();
        _files = null;
        CloseViewer();
        _route = new Route(null, null);
        CloseMonitorWindows();
        ClearWall();
        Screen.Cursor = Cursors.Arrow;
        _remoteCursor?.Dispose();
        _remoteCursor = null;
    }

    private void OnFrame(nint context, uint monitor, nint bgra, int width, int height, int stride)
    {
        // Frames from an earlier viewer, or frames with no size, are ignored. The route is read
        // once into a local, so one frame uses one consistent route even if the UI thread replaces
        // it.
        if (context.ToInt32() != _generation || width <= 0 || height <= 0) return;
        Route route = _route;
        MonitorSurface surface;
        // Without a per-monitor map the main surface takes every frame, or only the chosen
        // monitor's frames when SingleMonitor is set.
        if (route.ByMonitor is null)
        {
            if (route.SingleMonitor is { } shown && shown != monitor) return;
            surface = _mainSurface;
        }
        else if (!route.ByMonitor.TryGetValue(monitor, out surface!))
        {
            return;
        }
        // A lambda is passed rather than the current value, so whenever Accept calls it, it reads
        // _closing at that moment.
        surface.Accept(bgra, width, height, stride, Dispatcher, () => _closing);
    }

    private void HandleMonitors(JsonNode node)
    {
        _monitors = node["monitors"]!.AsArray()
            .Select(m => new RemoteMonitor((uint)m!["id"]!, (string?)m["name"] ?? "",
                                           (int?)m["width"] ?? 0, (int?)m["height"] ?? 0,
                                           (bool?)m["primary"] ?? false))
            .ToList();
        uint? current = (uint?)node["current"];

        _fillingMonitors = true;
        var entries = _monitors.Select(m => new MonitorItem(m.Id, $"{m.Name}  {m.Width}x{m.Height}", ViewMode.Single)).ToList();
        // The two all-displays entries use id 0. They are offered only when there is more than one
        // monitor and the remote runs at least AllDisplaysVersion.
        if (_monitors.Count > 1 && RemoteSupportsAllDisplays())
        {
            entries.Add(new MonitorItem(0, "All displays (one window)", ViewMode.Wall));
            entries.Add(new MonitorItem(0, "All displays (separate windows)", ViewMode.Windows));
        }
        MonitorBox.ItemsSource = entries;

        // The entry for the current wall or windows mode, if that mode is still in the list.
        var kept = entries.FirstOrDefault(i => i.Mode == _mode && i.Mode != ViewMode.Single);
        if (_mode != ViewMode.Single && kept is null)
        {
            // The previous layout's mode is not offered any more (or there is only one
            // display now): show a single display again and continue.
            SetSingleMode(current);
            if (current is { } chosen) Send(new JsonObject { ["cmd"] = "select_monitor", ["id"] = chosen });
        }

        if (_mode == ViewMode.Single)
        {
            MonitorBox.SelectedItem = entries.FirstOrDefault(i => i.Mode == ViewMode.Single && i.Id == current);
            // In single mode, only frames of the monitor the remote reports as current are drawn.
            _route = new Route(current, null);
        }
        else
        {
            MonitorBox.SelectedItem = kept;
        }
        MonitorBox.Visibility = _monitors.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _fillingMonitors = false;
    }

    private const string AllDisplaysVersion = "26.343.22";

    /// <summary>
    /// Compares the target point's reported version with AllDisplaysVersion.
    /// </summary>
    private bool RemoteSupportsAllDisplays()
        => Format.VersionAtLeast(App.Service.Points.FirstOrDefault(p => p.Id == _target)?.Version, AllDisplaysVersion);

    /// <summary>
    /// Prefers the monitor marked primary, then the first one listed, and gives null when there are
    /// none.
    /// </summary>
    private uint? PrimaryMonitor()
    {
        var primary = _monitors.FirstOrDefault(m => m.Primary);
        return primary is null ? _monitors.FirstOrDefault()?.Id : primary.Id;
    }

    /// <summary>
    /// Leaves wall and windows mode entirely: display windows are closed, tiles are removed, and
    /// the main Screen is shown with frames limited to monitor, or from any monitor when it is
    /// null.
    /// </summary>
    private void SetSingleMode(uint? monitor)
    {
        _mode = ViewMode.Single;
        _mainMonitor = null;
        _route = new Route(monitor, null);
        CloseMonitorWindows();
        ClearWall();
        Wall.Visibility = Visibility.Collapsed;
        Screen.Visibility = Visibility.Visible;
    }

    private void ApplyLayout()
    {
        // There is nothing to build in single mode, or before a monitor_layout event has filled
        // _layout.
        if (_mode == ViewMode.Single || _layout.Count == 0) return;
        if (_mode == ViewMode.Wall) BuildWall();
        else BuildWindows();
        // New tiles and display windows take the current pointer.
        ApplyCursor();
    }

    private void BuildWall()
    {
        CloseMonitorWindows();
        // Remove tiles that no longer exist; keep the rest so frames already arriving
        // still reach the right surface. Everything is re-laid out at the end.
        var kept = _tiles.Where(t => _layout.Any(r => r.Id == t.Id)).ToList();
        foreach (var tile in _tiles.Except(kept).ToList()) Wall.Children.Remove(tile.Image);
        _tiles.Clear();
        _tiles.AddRange(kept);

        foreach (var rect in _layout.Where(r => _tiles.All(t => t.Id != r.Id)))
        {
            // Images ignore hit tests so mouse events reach the Wall canvas, where LocateWall
            // decides which tile is meant.
            var image = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            Wall.Children.Add(image);
            _tiles.Add(new Tile(rect.Id, image, new MonitorSurface(image)));
        }
        // _lastTile is dropped if its monitor left the layout.
        if (_lastTile is not null && !_tiles.Contains(_lastTile)) _lastTile = null;

        _mainMonitor = null;
        // A new dictionary holds every tile; OnFrame drops frames for monitors that have no tile.
        _route = new Route(null, _tiles.ToDictionary(t => t.Id, t => t.Surface));
        Screen.Visibility = Visibility.Collapsed;
        Wall.Visibility = Visibility.Visible;
        ArrangeWall();
    }

    /// <summary>
    /// Fits the whole layout into the stage at one scale and centres it. Example: two 1920x1080
    /// displays side by side on a 1000x600 stage give a scale of 1000/3840 ≈ 0.26. The second tile
    /// then sits at left 500, 500 wide and 281.25 high, with 159.375 of space above.
    /// </summary>
    private void ArrangeWall()
    {
        if (_mode != ViewMode.Wall || _tiles.Count == 0) return;
        var rects = _layout.Where(r => _tiles.Any(t => t.Id == r.Id)).ToList();
        // Skipped until the stage has a size; Stage_SizeChanged runs it again when it does.
        if (rects.Count == 0 || Stage.ActualWidth < 1 || Stage.ActualHeight < 1) return;
        double minX = rects.Min(r => r.X), minY = rects.Min(r => r.Y);
        double width = rects.Max(r => r.X + r.Width) - minX;
        double height = rects.Max(r => r.Y + r.Height) - minY;
        if (width < 1 || height < 1) return;
        double scale = Math.Min(Stage.ActualWidth / width, Stage.ActualHeight / height);
        double ox = (Stage.ActualWidth - width * scale) / 2, oy = (Stage.ActualHeight - height * scale) / 2;
        foreach (var tile in _tiles)
        {
            var rect = rects.First(r => r.Id == tile.Id);
            tile.Bounds = new Rect(ox + (rect.X - minX) * scale, oy + (rect.Y - minY) * scale,
                                   rect.Width * scale, rect.Height * scale);
            Canvas.SetLeft(tile.Image, tile.Bounds.X);
            Canvas.SetTop(tile.Image, tile.Bounds.Y);
            tile.Image.Width = tile.Bounds.Width;
            tile.Image.Height = tile.Bounds.Height;
        }
    }

    private void ClearWall()
    {
        foreach (var tile in _tiles) Wall.Children.Remove(tile.Image);
        _tiles.Clear();
        _lastTile = null;
    }

    private void Stage_SizeChanged(object sender, SizeChangedEventArgs e) => ArrangeWall();

    /// <summary>
    /// Where the pointer is on the wall, in one tile's own coordinates, and which tile that is. The
    /// tile under the pointer wins; between tiles (the backdrop shows in the gaps) the last one used
    /// is kept, so dragging never stops at a seam between displays.
    /// </summary>
    private bool LocateWall(MouseEventArgs e, out uint monitor, out int x, out int y)
    {
        monitor = 0;
        x = y = 0;
        if (!_established || _tiles.Count == 0) return false;
        Point at = e.GetPosition(Wall);
        var tile = _tiles.FirstOrDefault(t => t.Bounds.Contains(at)) ?? _lastTile ?? _tiles[0];
        // A tile that has not been arranged yet has empty bounds and gives no position.
        if (tile.Bounds.Width < 1 || tile.Bounds.Height < 1) return false;
        _lastTile = tile;
        monitor = tile.Id;
        // Example: a pointer 250 units into a 500-wide tile gives 0.5 × 65535, which truncates to
        // 32767. Positions past the edge, possible while the mouse is captured, clamp to 0 or
        // 65535.
        x = (int)Math.Clamp((at.X - tile.Bounds.X) / tile.Bounds.Width * 65535, 0, 65535);
        y = (int)Math.Clamp((at.Y - tile.Bounds.Y) / tile.Bounds.Height * 65535, 0, 65535);
        return true;
    }

    private void Wall_MouseMove(object sender, MouseEventArgs e)
    {
        // Checked before locating, so skipped moves cost nothing; the clock restarts only when a
        // move is actually sent.
        if (_moveClock.ElapsedMilliseconds < 8) return;
        if (!LocateWall(e, out uint monitor, out int x, out int y)) return;
        _moveClock.Restart();
        Send(new JsonObject { ["cmd"] = "mouse_move", ["x"] = x, ["y"] = y, ["monitor"] = monitor });
    }

    private void WallButton(MouseButtonEventArgs e, bool down)
    {
        var button = ButtonName(e.ChangedButton);
        if (button is null || !LocateWall(e, out uint monitor, out int x, out int y)) return;
        Send(new JsonObject
        {
            ["cmd"] = "mouse_button",
            ["button"] = button,
            ["down"] = down,
            ["x"] = x,
            ["y"] = y,
            ["monitor"] = monitor,
        });
        e.Handled = true;
    }

    /// <summary>
    /// Capturing the mouse keeps moves and the matching button-up coming to the wall when a drag
    /// leaves it.
    /// </summary>
    private void Wall_MouseDown(object sender, MouseButtonEventArgs e) { Wall.CaptureMouse(); WallButton(e, true); }

    private void Wall_MouseUp(object sender, MouseButtonEventArgs e)
    {
        WallButton(e, false);
        // Capture is kept until left, right and middle are all up, so releasing one button in the
        // middle of a drag does not end another.
        if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released
            && Mouse.MiddleButton == MouseButtonState.Released)
        {
            Wall.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Each remote display in its own window, with the primary display taking the
    /// main viewer window.
    /// </summary>
    private void BuildWindows()
    {
        ClearWall();
        Wall.Visibility = Visibility.Collapsed;
        Screen.Visibility = Visibility.Visible;

        uint? primary = PrimaryMonitor();
        // The primary display goes to the main window when it is in the layout; otherwise the
        // first layout rectangle does.
        uint main = primary is { } found && _layout.Any(r => r.Id == found) ? found : _layout[0].Id;
        _mainMonitor = main;

        // Windows showing the monitor that now takes the main window, or a monitor no longer in
        // the layout, are closed and dropped from the list.
        foreach (var window in _monitorWindows.Where(w => w.MonitorId == main || _layout.All(r => r.Id != w.MonitorId)).ToList())
        {
            _monitorWindows.Remove(window);
            window.ClosingByViewer = true;
            window.Close();
        }

        var routes = new Dictionary<uint, MonitorSurface> { [main] = _mainSurface };
        // Only monitors without a window get a new one, so existing display windows stay open
        // across layout changes.
        foreach (var rect in _layout.Where(r => r.Id != main && _monitorWindows.All(w => w.MonitorId != r.Id)))
        {
            // Example: the third monitor in _monitors is titled Display 3. A monitor missing from
            // _monitors has FindIndex -1, so number 0, and is titled with its id plus one.
            int number = _monitors.FindIndex(m => m.Id == rect.Id) + 1;
            var window = new MonitorWindow(this, rect.Id,
                $"{_name} – Display {(number > 0 ? (object)number : rect.Id + 1)}",
                rect.Width / (double)rect.Height);
            _monitorWindows.Add(window);
            window.Show();
        }
        // Routes are rebuilt from every remaining display window plus the main surface.
        foreach (var window in _monitorWindows) routes[window.MonitorId] = window.Surface;
        _route = new Route(null, routes);
    }

    private void CloseMonitorWindows()
    {
        foreach (var window in _monitorWindows.ToList())
        {
            window.ClosingByViewer = true;
            window.Close();
        }
        _monitorWindows.Clear();
    }

    /// <summary>A display window was closed by the person using it; ending the session is never a side effect of that.</summary>
    internal void MonitorWindowClosedByUser(MonitorWindow closed)
    {
        // Removed first so UpdateHook and later layouts no longer count this window.
        _monitorWindows.Remove(closed);
        if (_closing || _mode != ViewMode.Windows) return;
        // Fall back to the primary display so the session does not keep streaming
        // monitors nobody is looking at, and reselect that display's entry so the
        // selector shows what is on screen.
        uint? primary = PrimaryMonitor();
        var primaryEntry = (MonitorBox.ItemsSource as IEnumerable<MonitorItem>)?
            .FirstOrDefault(i => i.Mode == ViewMode.Single && i.Id == primary);
        // Selecting the primary entry runs MonitorBox_SelectionChanged, which switches to single
        // mode and asks the remote for that monitor. When the entry is missing or already
        // selected, the same is done directly.
        if (primaryEntry is not null && !ReferenceEquals(MonitorBox.SelectedItem, primaryEntry))
        {
            MonitorBox.SelectedItem = primaryEntry;
        }
        else
        {
            SetSingleMode(primary);
            if (primary is { } chosen) Send(new JsonObject { ["cmd"] = "select_monitor", ["id"] = chosen });
        }
        UpdateHook();
    }

    /// <summary>Keyboard hooking follows whether any of this session's windows is in front.</summary>
    internal void SessionWindowActivationChanged()
    {
        // Focus moves between the session's own windows one at a time, and the window
        // that had it looks inactive until the next one takes it. Deciding the hook at
        // that moment would unhook (and release every key still held) whenever focus
        // moves from one display window to another.
        if (_monitorWindows.Count > 0) Dispatcher.BeginInvoke(UpdateHook, DispatcherPriority.Input);
        else UpdateHook();
    }

    /// <summary>
    /// Same 0 to 65535 scaling as Locate, measured against a display window's picture.
    /// </summary>
    private bool LocateIn(Image picture, MouseEventArgs e, out int x, out int y)
    {
        x = y = 0;
        if (!_established || picture.ActualWidth < 1 || picture.ActualHeight < 1) return false;
        Point at = e.GetPosition(picture);
        x = (int)Math.Clamp(at.X / picture.ActualWidth * 65535, 0, 65535);
        y = (int)Math.Clamp(at.Y / picture.ActualHeight * 65535, 0, 65535);
        return true;
    }

    internal void PictureMouseMove(uint monitor, Image picture, MouseEventArgs e)
    {
        // The pointer reports about a hundred times a second; the remote
        // computer does not need that to follow it, and does not get it.
        if (_moveClock.ElapsedMilliseconds < 8) return;
        if (!LocateIn(picture, e, out int x, out int y)) return;
        _moveClock.Restart();
        Send(new JsonObject { ["cmd"] = "mouse_move", ["x"] = x, ["y"] = y, ["monitor"] = monitor });
    }

    internal void PictureMouseButton(uint monitor, Image picture, MouseButtonEventArgs e, bool down)
    {
        var button = ButtonName(e.ChangedButton);
        if (button is null || !LocateIn(picture, e, out int x, out int y)) return;
        Send(new JsonObject
        {
            ["cmd"] = "mouse_button",
            ["button"] = button,
            ["down"] = down,
            ["x"] = x,
            ["y"] = y,
            ["monitor"] = monitor,
        });
        e.Handled = true;
    }

    internal void PictureMouseWheel(MouseWheelEventArgs e)
    {
        // Wheel events from display windows go out exactly as those from the main screen, with no
        // monitor id.
        Screen_MouseWheel(this, e);
    }

    /// <summary>
    /// An invalid base64 shape is ignored, which leaves shape null and keeps the current shape. A
    /// missing size or hot spot defaults to 0.
    /// </summary>
    private void HandleCursor(JsonNode node)
    {
        bool visible = (bool?)node["visible"] ?? true;
        System.Windows.Input.Cursor? shape = null;
        string? bgra = (string?)node["bgra"];
        if (bgra is not null)
        {
            try
            {
                shape = RemoteCursor.Create(Convert.FromBase64String(bgra), (int?)node["width"] ?? 0,
                    (int?)node["height"] ?? 0, (int?)node["hot_x"] ?? 0, (int?)node["hot_y"] ?? 0);
            }
            catch (FormatException) { }
        }
        SetRemoteCursor(shape, visible, keepShape: shape is null);
    }

    /// <summary>
    /// Sets what is drawn where the remote pointer is. A message without a shape keeps
    /// the shape as it was and changes only the visibility.
    /// </summary>
    private void SetRemoteCursor(System.Windows.Input.Cursor? shape, bool visible, bool keepShape = false)
    {
        if (!keepShape)
        {
            // The pointer stops showing the old shape before that shape is freed.
            var previous = _remoteCursor;
            _remoteCursor = shape;
            ApplyCursor(Cursors.Arrow);
            previous?.Dispose();
        }
        _remoteCursorVisible = visible;
        ApplyCursor();
    }

    private void ApplyCursor(System.Windows.Input.Cursor? forced = null)
    {
        // A forced cursor wins. Otherwise a hidden remote pointer shows no cursor, and a visible
        // one shows the remote shape, or the arrow when there is none.
        var cursor = forced ?? (_remoteCursorVisible ? _remoteCursor ?? Cursors.Arrow : Cursors.None);
        Screen.Cursor = cursor;
        Wall.Cursor = cursor;
        foreach (var window in _monitorWindows) window.Picture.Cursor = cursor;
    }

    private void ApplyPreferencesToControls()
    {
        _loadingPreferences = true;
        // An unknown quality value selects the middle entry.
        QualityBox.SelectedIndex = _preferences.Quality switch
        {
            "speed" => 0,
            "quality" => 2,
            _ => 1,
        };
        // Any rate other than 30 selects the second entry.
        FpsBox.SelectedIndex = _preferences.MaxFps == 30 ? 0 : 1;
        AudioButton.IsChecked = _preferences.Audio;
        AudioButton.Content = _preferences.Audio ? "Audio on" : "Audio off";
        _loadingPreferences = false;
    }

    private void SendVideoSettings()
    {
        if (!_established) return;
        Send(new JsonObject
        {
            ["cmd"] = "settings",
            ["quality"] = _preferences.Quality,
            ["max_fps"] = _preferences.MaxFps,
        });
    }

    private void SendAudioSetting()
    {
        if (!_established) return;
        Send(new JsonObject
        {
            ["cmd"] = "audio",
            ["enabled"] = _preferences.Audio,
        });
    }

    private void VideoSetting_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPreferences || QualityBox.SelectedItem is null || FpsBox.SelectedItem is null) return;
        string quality = (string)((ComboBoxItem)QualityBox.SelectedItem).Tag;
        int maxFps = int.Parse((string)((ComboBoxItem)FpsBox.SelectedItem).Tag);
        // The preferences record is replaced by a modified copy and saved even when no session is
        // established; SendVideoSettings sends it only when one is.
        _preferences = _preferences with { Quality = quality, MaxFps = maxFps };
        _preferences.Save();
        SendVideoSettings();
    }

    private void Audio_Click(object sender, RoutedEventArgs e)
    {
        bool enabled = AudioButton.IsChecked == true;
        AudioButton.Content = enabled ? "Audio on" : "Audio off";
        _preferences = _preferences with { Audio = enabled };
        _preferences.Save();
        SendAudioSetting();
    }

    private const string DriveVersion = "26.344.3";
    private const string DriveToolTip = "Show files of this computer as a drive on the remote computer";

    private bool RemoteSupportsDrive()
        => Format.VersionAtLeast(App.Service.Points.FirstOrDefault(p => p.Id == _target)?.Version, DriveVersion);

    /// <summary>
    /// What is being shared on this computer under a drive letter on the remote one, or null.
    /// </summary>
    private DriveChoice? _sharedDrive;

    private void OfferRememberedDrive()
    {
        // Against an older remote computer the drive button stays disabled, and its tooltip says
        // why.
        if (!RemoteSupportsDrive())
        {
            DriveButton.ToolTip = "Show files of this computer as a drive on the remote computer. "
                                  + "The remote computer needs galviTo " + DriveVersion + " or later.";
            return;
        }
        DriveButton.IsEnabled = true;
        var (choice, shared) = DriveStore.Load(_target);
        // A choice remembered as shared for this target is shared again as soon as the session is
        // established.
        if (shared) ShareDrive(choice);
    }

    private void Drive_Click(object sender, RoutedEventArgs e)
    {
        // Clicking a toggle button flips IsChecked before this runs, so unchecked means the user
        // asked to stop sharing. The choice stays remembered but is marked as not shared.
        if (DriveButton.IsChecked != true)
        {
            if (_sharedDrive is { } shared) DriveStore.Save(_target, shared, false);
            Send(new JsonObject { ["cmd"] = "drive_stop" });
            ShowDrive(null, null);
            return;
        }
        // The button is unchecked again until the dialog is confirmed; ShowDrive checks it once a
        // share is sent.
        DriveButton.IsChecked = false;
        var (remembered, _) = DriveStore.Load(_target);
        var dialog = new DriveDialog(_name, remembered) { Owner = this };
        if (dialog.ShowDialog() == true) ShareDrive(dialog.Choice);
    }

    private void ShareDrive(DriveChoice choice)
    {
        if (!_established) return;
        var shares = choice.Shares();
        // An empty selection sends nothing and stores the choice as not shared.
        if (shares.Count == 0)
        {
            // Nothing selected: the choice is still remembered, but there is nothing to put
            // on the remote computer.
            DriveStore.Save(_target, choice, false);
            return;
        }
        var entries = new JsonArray();
        foreach (var (name, path) in shares) entries.Add(new JsonObject { ["name"] = name, ["path"] = path });
        Send(new JsonObject { ["cmd"] = "drive_share", ["shares"] = entries, ["writable"] = choice.Writable });
        DriveStore.Save(_target, choice, true);
        // No letter yet: the button shows "Drive..." until a drive event reports the letter.
        ShowDrive(choice, null);
    }

    private void ShowDrive(DriveChoice? choice, string? letter)
    {
        _sharedDrive = choice;
        DriveButton.IsChecked = choice is not null;
        // Three states: nothing shared, a share sent but no letter yet, and a drive with its
        // letter.
        DriveButton.Content = choice is null ? "Drive" : letter is null ? "Drive..." : "Drive " + letter;
        DriveButton.ToolTip = choice is null ? DriveToolTip
            : letter is null ? "Creating a drive on " + _name + " with " + choice.Describe()
            : $"{_name} sees {choice.Describe()} as drive {letter}. Click to stop sharing.";
    }

    private void DriveChanged(string? letter, string? error)
    {
        var choice = _sharedDrive;
        // Drive events that arrive while nothing is being shared are ignored.
        if (choice is null) return;
        if (letter is not null)
        {
            ShowDrive(choice, letter);
            return;
        }
        // The remote computer could not create the drive: stop sharing and remember
        // the choice as not shared.
        DriveStore.Save(_target, choice, false);
        Send(new JsonObject { ["cmd"] = "drive_stop" });
        ShowDrive(null, null);
        if (error is not null)
            MessageBox.Show(this, error, "Share a drive", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>The file transfer window sends its commands through the same connection as the session.</summary>
    internal void SendFileCommand(JsonObject command) => Send(command);

    /// <summary>
    /// Returns 1, 2, 3 and so on, in the order of the calls.
    /// </summary>
    internal int NextRequestId() => ++_nextRequest;
    private int _nextRequest;

    private bool _savedPasswordTried;
    private bool _sentSavedPassword;
    private string? _passwordToRemember;
    private FileTransferWindow? _files;

    /// <summary>
    /// One transfer window per viewer window: it is reused while open, brought back from minimized,
    /// and forgotten when it closes.
    /// </summary>
    private void Files_Click(object sender, RoutedEventArgs e)
    {
        if (!_established) return;
        if (_files is null)
        {
            _files = new FileTransferWindow(this, _name);
            _files.Closed += (_, _) => _files = null;
        }
        _files.Show();
        if (_files.WindowState == WindowState.Minimized) _files.WindowState = WindowState.Normal;
        _files.Activate();
    }

    /// <summary>
    /// Where the pointer is, as a fraction of the remote display, measured the same
    /// way no matter how the picture is stretched: the whole picture is the remote
    /// display and the aspect ratio is preserved.
    /// </summary>
    private bool Locate(MouseEventArgs e, out int x, out int y)
    {
        x = y = 0;
        if (!_established || Screen.ActualWidth < 1 || Screen.ActualHeight < 1) return false;
        Point at = e.GetPosition(Screen);
        // Example: a pointer at the right edge of a 1280-wide Screen gives 1280/1280 × 65535 =
        // 65535.
        x = (int)Math.Clamp(at.X / Screen.ActualWidth * 65535, 0, 65535);
        y = (int)Math.Clamp(at.Y / Screen.ActualHeight * 65535, 0, 65535);
        return true;
    }

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        if (_moveClock.ElapsedMilliseconds < 8) return;
        if (!Locate(e, out int x, out int y)) return;
        _moveClock.Restart();
        var command = new JsonObject { ["cmd"] = "mouse_move", ["x"] = x, ["y"] = y };
        // _mainMonitor is set only in windows mode, so in single mode the command carries no
        // monitor id.
        if (_mainMonitor is { } monitor) command["monitor"] = monitor;
        Send(command);
    }

    private static string? ButtonName(MouseButton button) => button switch
    {
        MouseButton.Left => "left",
        MouseButton.Right => "right",
        MouseButton.Middle => "middle",
        MouseButton.XButton1 => "x1",
        MouseButton.XButton2 => "x2",
        _ => null,
    };

    private void SendButton(MouseButtonEventArgs e, bool down)
    {
        var button = ButtonName(e.ChangedButton);
        if (button is null || !Locate(e, out int x, out int y)) return;
        var command = new JsonObject { ["cmd"] = "mouse_button", ["button"] = button, ["down"] = down, ["x"] = x, ["y"] = y };
        if (_mainMonitor is { } monitor) command["monitor"] = monitor;
        Send(command);
        e.Handled = true;
    }

    private void Screen_MouseDown(object sender, MouseButtonEventArgs e) { Screen.CaptureMouse(); SendButton(e, true); }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        SendButton(e, false);
        if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released
            && Mouse.MiddleButton == MouseButtonState.Released)
        {
            Screen.ReleaseMouseCapture();
        }
    }

    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only the vertical wheel is sent; delta_x is always 0, and the delta is limited to
        // ±32000.
        if (!_established) return;
        // The wheel delta goes as it is, one notch being 120.
        Send(new JsonObject
        {
            ["cmd"] = "mouse_wheel",
            ["delta_x"] = 0,
            ["delta_y"] = Math.Clamp(e.Delta, -32000, 32000),
        });
        e.Handled = true;
    }

    /// <summary>
    /// Runs on activation changes, on established, and on failure; it creates or removes the hook
    /// only when the active state changes.
    /// </summary>
    private void UpdateHook()
    {
        // Active means an established session that is not closing, with focus on the main window
        // or on one of its display windows.
        bool active = _established && !_closing && (IsActive || _monitorWindows.Any(w => w.IsActive));
        if (active && _hook is null)
        {
            _hook = new KeyboardHook(OnKey);
            return;
        }

        if (!active && _hook is not null)
        {
            _hook.Dispose();
            _hook = null;
            // A key released while not controlling would otherwise stay down remotely.
            foreach ((ushort scancode, bool extended) in _keysDown) SendKey(scancode, extended, false);
            _keysDown.Clear();
        }
    }

    private void OnKey(ushort scancode, bool extended, bool down)
    {
        if (down) _keysDown.Add((scancode, extended)); else _keysDown.Remove((scancode, extended));
        SendKey(scancode, extended, down);
    }

    private void SendKey(ushort scancode, bool extended, bool down)
    {
        Send(new JsonObject { ["cmd"] = "key", ["scancode"] = scancode, ["extended"] = extended, ["down"] = down });
    }

    private nint WindowProc(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Only this window's handle is registered, and clipboard changes are sent only once the
        // session is established.
        if (message == WM_CLIPBOARDUPDATE && _established)
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    // Text equal to the last text sent or received is not sent again, so a remote
                    // change does not bounce back. Example: 2,000,000 UTF-8 bytes exceed 1,048,576
                    // and are not sent.
                    if (text != _lastClipboard && System.Text.Encoding.UTF8.GetByteCount(text) <= MaxClipboardBytes)
                    {
                        _lastClipboard = text;
                        Send(new JsonObject { ["cmd"] = "clipboard", ["text"] = text });
                    }
                }
            }
            catch (COMException) { }
        }
        // Returning zero without setting handled lets WPF process every message as usual.
        return nint.Zero;
    }

    /// <summary>
    /// Choosing a single display switches at once. Choosing an all-displays mode from single mode
    /// clears the layout and sends select_all, and the wall or windows are built when a
    /// monitor_layout event arrives. Switching between the two all-displays modes rebuilds from the
    /// layout already held.
    /// </summary>
    private void MonitorBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingMonitors || MonitorBox.SelectedItem is not MonitorItem item) return;
        if (item.Mode == ViewMode.Single)
        {
            SetSingleMode(item.Id);
            Send(new JsonObject { ["cmd"] = "select_monitor", ["id"] = item.Id });
            return;
        }
        bool wasShowingAll = _mode != ViewMode.Single;
        _mode = item.Mode;
        if (wasShowingAll)
        {
            ApplyLayout();
            return;
        }
        _layout = [];
        Send(new JsonObject { ["cmd"] = "select_all" });
    }

    private void Cad_Click(object sender, RoutedEventArgs e)
    {
        Send(new JsonObject { ["cmd"] = "ctrl_alt_del" });
    }

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        // WindowStyle None marks the window as being in full screen.
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = WindowState.Normal;
            FullScreenButton.Content = "Full screen";
        }
        else
        {
            // Restoring first and maximizing after the style change makes the maximized size be
            // computed for the borderless style.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            FullScreenButton.Content = "Exit full screen";
        }
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => Close();
}

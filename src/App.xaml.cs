/*
 * Starts galviTo either as the tray application or, with --log or --settings, as one standalone
 * window whose closing ends the process. A named mutex decides whether this launch owns the
 * instance. A later launch sets a named auto-reset event and exits, and the owner's background
 * thread turns each signal into ShowMain on the dispatcher. The owner creates the shared
 * ServiceClient, follows its status to update the tray text and announce incoming controllers, and
 * builds the tray icon, whose menu and left click also lead to ShowMain. OnExit hides and disposes
 * the tray and disposes the service.
 */
using System.Drawing;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace GalviTo;

public partial class App : Application
{
    /// <summary>
    /// Set only for the settings window and for the owning tray instance; it stays null in --log
    /// mode and in a launch that finds another instance.
    /// </summary>
    public static ServiceClient? Service { get; private set; }

    private const string InstanceName = @"Local\galviTo.App";
    private Mutex? _mutex;
    private EventWaitHandle? _showSignal;
    private NotifyIcon? _tray;
    private MainWindow? _main;
    /// <summary>
    /// Controller id seen in the previous status, compared against each new one so that a balloon
    /// appears only when the id changes.
    /// </summary>
    private uint? _announcedController;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Theme.Start(this);

        // Marking the exception handled keeps the application running after the message box
        // instead of ending it.
        DispatcherUnhandledException += (_, args) =>
        {
            System.Windows.MessageBox.Show(args.Exception.Message, "galviTo", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // The --log and --settings paths return before the mutex is taken, so such a window can
        // run beside the tray instance; the log path creates no ServiceClient.
        if (e.Args.Contains("--log"))
        {
            var log = new LogWindow();
            log.Closed += (_, _) => Shutdown();
            log.Show();
            return;
        }

        if (e.Args.Contains("--settings"))
        {
            Service = new ServiceClient(Dispatcher);
            var settings = new SettingsWindow();
            settings.Closed += (_, _) => Shutdown();
            settings.Show();
            return;
        }

        // The first argument requests ownership at creation, and first reports whether this call
        // created the mutex, which makes this process the owner.
        _mutex = new Mutex(true, InstanceName, out var first);
        // Every launch opens the same event by name; auto-reset means each Set releases one wait
        // of the owner's thread.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".show");

        if (!first)
        {
            // A --tray instance has nothing to bring to the front.
            if (!e.Args.Contains("--tray"))
            {
                _showSignal.Set();
            }
            Shutdown();
            return;
        }

        // Only the instance that owns the name waits for signals from later launches.
        var signal = _showSignal;
        // The thread is a background thread, so it does not keep the process alive at exit.
        // BeginInvoke is used because ShowMain touches windows that belong to the dispatcher
        // thread.
        new Thread(() =>
        {
            while (signal.WaitOne())
            {
                Dispatcher.BeginInvoke(ShowMain);
            }
        })
        { IsBackground = true }.Start();

        Service = new ServiceClient(Dispatcher);
        Service.StatusChanged += OnStatusChanged;

        CreateTray();

        if (!e.Args.Contains("--tray"))
        {
            ShowMain();
        }
    }

    private void CreateTray()
    {
        var icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!;

        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem("galviTo " + Format.AppVersion) { Enabled = false });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Open galviTo", null, (_, _) => ShowMain());
        menu.Items.Add("Exit", null, (_, _) => Shutdown());

        _tray = new NotifyIcon
        {
            Icon = icon,
            Text = "galviTo",
            Visible = true,
            ContextMenuStrip = menu
        };
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == MouseButtons.Left)
            {
                ShowMain();
            }
        };
    }

    private void ShowMain()
    {
        if (_main is null)
        {
            _main = new MainWindow();
            // Clearing the field on close makes the next ShowMain build a new window, because a
            // closed WPF window cannot be shown again.
            _main.Closed += (_, _) => _main = null;
        }
        _main.Show();
        // Show does not restore a minimized window, so the state is reset before Activate brings
        // it forward.
        if (_main.WindowState == WindowState.Minimized)
        {
            _main.WindowState = WindowState.Normal;
        }
        _main.Activate();
    }

    private void OnStatusChanged()
    {
        var status = Service?.Status;
        if (_tray is null)
        {
            return;
        }
        var controller = status?.IncomingControllerId;
        _tray.Text = controller is null ? "galviTo" : "galviTo - remote session active";

        // Announced once per controller, not again on every status push.
        if (controller is not null && controller != _announcedController)
        {
            _tray.ShowBalloonTip(5000,
                "Remote session",
                $"{status!.IncomingControllerName} ({Format.PointId(controller.Value)}) is connecting to this computer.",
                ToolTipIcon.Info);
        }
        // Assigned on every status, including null. For statuses 7, 7, null, 7, balloons appear
        // for the first and the fourth.
        _announcedController = controller;
    }

    public static void OpenSettingsElevated() => OpenElevated("--settings");
    public static void OpenLogElevated() => OpenElevated("--log");

    private static void OpenElevated(string argument)
    {
        try
        {
            // The runas verb with shell execute asks Windows for administrator approval; the new
            // process receives the argument and opens only that window.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, argument)
            {
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Declining the administrator approval leaves the surface closed.
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        Service?.Dispose();
        base.OnExit(e);
    }
}

/*
 * Shows the local computer's state as reported by App.Service, lists the other reachable computers
 * and the recent connections kept in RecentStore, and opens a ViewerWindow for a chosen target.
 * The constructor subscribes to three change events and removes them when the window closes. Each
 * handler rebuilds its part of the window from current data rather than patching it. RefreshPoints
 * ends by calling RefreshRecent, because recent entries take their names from the points list.
 * Both list refreshes and Refresh end in UpdateConnectButton, which sets the buttons' enabled
 * state from the service connection and the two selections.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace GalviTo;

/// <summary>
/// The local view on the service: the point ID, the own state, the listing of the reachable computers
/// and the recent connections, and connecting to one of them.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The single open admin window, or null when none is open; its Closed handler clears it so the
    /// next click creates a fresh one.
    /// </summary>
    private AdminWindow? _admin;

    public MainWindow()
    {
        InitializeComponent();
        // These events belong to objects that outlive the window, so the handlers are removed in
        // Closed; otherwise a closed window would stay referenced and keep being refreshed.
        App.Service.StatusChanged += Refresh;
        App.Service.PointsChanged += RefreshPoints;
        RecentStore.Changed += RefreshRecent;
        Closed += (_, _) =>
        {
            App.Service.StatusChanged -= Refresh;
            App.Service.PointsChanged -= RefreshPoints;
            RecentStore.Changed -= RefreshRecent;
        };
        // The events report only changes, so the current state is drawn once here.
        Refresh();
        RefreshPoints();
        RefreshRecent();
    }

    /// <summary>The version of THIS app plus the service's one, if it differs.</summary>
    private void ShowVersion(ServiceStatus? status)
    {
        var text = "galviTo " + Format.AppVersion;
        // The service version is appended only when it differs from this app's version, and a
        // pending update is always appended.
        if (status is not null && status.Version != Format.AppVersion)
            text += "  ·  service " + status.Version;
        if (status?.PendingUpdate is { } pending)
            text += "  ·  update " + pending + " pending";
        VersionText.Text = text;
    }

    private void ShowState(bool problem)
    {
        // SetResourceReference keeps a dynamic link to the named theme brush, so the colours
        // follow theme changes instead of being fixed at this moment.
        StateText.SetResourceReference(TextBlock.ForegroundProperty, problem
            ? "SystemFillColorCriticalBrush" : "TextFillColorSecondaryBrush");
        StateDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, problem
            ? "SystemFillColorCriticalBrush" : "SystemFillColorSuccessBrush");
    }

    private void Refresh()
    {
        var status = App.Service.Status;
        ShowVersion(status);
        // A null status means the service could not be reached: everything that needs it is hidden
        // and connecting by ID is disabled.
        if (status is null)
        {
            IdText.Text = "--- --- ---";
            NameText.Text = "";
            StateText.Text = "The galviTo service is not running. Open \"Service log\" below to see why.";
            ShowState(true);
            SetupPanel.Visibility = Visibility.Collapsed;
            PointsPanel.Visibility = Visibility.Collapsed;
            AdminButton.Visibility = Visibility.Collapsed;
            IncomingBar.Visibility = Visibility.Collapsed;
            ConnectIdButton.IsEnabled = false;
            return;
        }
        IdText.Text = status.PointId is { } pointId ? Format.PointId(pointId) : "--- --- ---";
        NameText.Text = status.Organization is null
            ? status.Name : $"{status.Name}  ·  {status.Organization}";
        // Only "connected" counts as no problem. Any other value, including null or an unknown
        // string, falls into the last arm and shows "Not set up yet", with the last error appended
        // when there is one.
        var (text, problem) = status.Connection switch
        {
            "connected" => status.HasPassword
                ? ("Online. A password is required to control this computer.", false)
                : ("Online. No password is set: any computer of the organization can control this one.", false),
            "connecting" => ($"Connecting to {status.ServerHost}:{status.ServerPort}..."
                + (status.LastError is null ? "" : $" ({status.LastError})"), true),
            "revoked" => ("This computer was removed from the organization by an administrator. Enroll it again with a new code.", true),
            _ => (status.LastError is null
                ? "Not set up yet."
                : "Not set up yet. The enrollment requested during installation failed: " + status.LastError, true),
        };
        if (status.PendingUpdate is { } pending)
            text += "\nUpdate " + pending + " is being prepared; it is installed automatically when no remote session is active.";
        StateText.Text = text;
        ShowState(problem);
        // Enrollment alone decides whether the setup panel or the computers list is shown; the
        // wording of the setup text depends on whether enrollment was revoked.
        var enrolled = status.IsEnrolled;
        SetupPanel.Visibility = enrolled ? Visibility.Collapsed : Visibility.Visible;
        PointsPanel.Visibility = enrolled ? Visibility.Visible : Visibility.Collapsed;
        SetupText.Text = status.Connection == "revoked"
            ? "Ask an administrator for a new enrollment code, then open the settings."
            : "Enter the address of your gDeskServer and an enrollment code. Administrator rights are required.";
        // The admin button needs both a live connection and admin rights.
        AdminButton.Visibility = status.IsConnected && status.IsAdmin
            ? Visibility.Visible : Visibility.Collapsed;
        ConnectIdButton.IsEnabled = status.IsConnected;
        // The bar stays visible while the status reports a controlling computer and is hidden as
        // soon as it no longer does.
        if (status.IncomingControllerId is { } controller)
        {
            IncomingBar.Visibility = Visibility.Visible;
            IncomingText.Text = $"Remote session: {status.IncomingControllerName} ({Format.PointId(controller)})";
        }
        else
        {
            IncomingBar.Visibility = Visibility.Collapsed;
        }
        // The connection state may have changed, so the connect buttons are re-evaluated.
        UpdateConnectButton();
    }

    private void RefreshPoints()
    {
        var me = App.Service.Status?.PointId;
        var selected = (PointsList.SelectedItem as PointInfo)?.Id;
        // The own computer is dropped, then online computers come first, each group sorted by name
        // ignoring case in the current culture.
        var list = App.Service.Points.Where(p => p.Id != me)
            .OrderByDescending(p => p.Online).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        PointsList.ItemsSource = list;
        // Items are new objects after a rebuild, so the old selection is found again by Id; if
        // that computer is gone, the selection becomes null.
        PointsList.SelectedItem = list.FirstOrDefault(p => p.Id == selected);
        // For example, five listed computers of which three are online give "Computers (3 online
        // of 5)".
        PointsTitle.Text = $"Computers ({list.Count(p => p.Online)} online of {list.Count})";
        RefreshRecent();
    }

    private void UpdateConnectButton()
    {
        // Comparing with true treats a missing status as not connected.
        var connected = App.Service.Status?.IsConnected == true;
        // A computer from the list can only be connected to while it is online; recent entries are
        // not checked for that.
        ConnectButton.IsEnabled = connected && PointsList.SelectedItem is PointInfo { Online: true };
        var selected = RecentList.SelectedItem as RecentEntry;
        RecentConnectButton.IsEnabled = connected && selected is not null;
        // Forgetting needs a stored password but no connection, since it only touches local data.
        RecentForgetButton.IsEnabled = selected?.ProtectedPassword is not null;
        RecentRemoveButton.IsEnabled = selected is not null;
    }

    /// <summary>
    /// The own recent connections, with the names of the reachable computers (a local snapshot may have
    /// outdated ones) and the own computer always removed.
    /// </summary>
    private void RefreshRecent()
    {
        var selected = (RecentList.SelectedItem as RecentEntry)?.Id;
        var me = App.Service.Status?.PointId;
        var names = App.Service.Points.ToDictionary(p => p.Id, p => p.Name);
        var list = RecentStore.Load()
            .Where(e => e.Id != me)
            .Select(e => names.TryGetValue(e.Id, out var name) ? e with { Name = name } : e)
            .ToList();
        RecentList.ItemsSource = list;
        RecentList.SelectedItem = list.FirstOrDefault(e => e.Id == selected);
        UpdateConnectButton();
    }

    private void RecentList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateConnectButton();

    private void RecentList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking goes through the same enabled check as the button, so it cannot connect
        // when the button would not.
        if (RecentConnectButton.IsEnabled) RecentConnect_Click(sender, e);
    }

    private void RecentConnect_Click(object sender, RoutedEventArgs e)
    {
        if (RecentList.SelectedItem is RecentEntry entry)
            new ViewerWindow(entry.Id, entry.Name).Show();
    }

    private void RecentForget_Click(object sender, RoutedEventArgs e)
    {
        // The list is not redrawn here; RefreshRecent redraws it when RecentStore.Changed is
        // raised.
        if (RecentList.SelectedItem is RecentEntry entry)
            RecentStore.ForgetPassword(entry.Id);
    }

    private void RecentRemove_Click(object sender, RoutedEventArgs e)
    {
        if (RecentList.SelectedItem is RecentEntry entry)
            RecentStore.Remove(entry.Id);
    }

    private void PointsList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateConnectButton();

    private void PointsList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ConnectButton.IsEnabled) Connect_Click(sender, e);
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (PointsList.SelectedItem is PointInfo point)
            new ViewerWindow(point.Id, point.Name).Show();
    }

    /// <summary>
    /// Connects to any point ID that has been typed in.
    /// </summary>
    private void ConnectId_Click(object sender, RoutedEventArgs e)
    {
        // Input that does not parse as a point ID is rejected with a hint instead of opening a
        // viewer.
        if (!Format.TryParsePointId(IdBox.Text, out var id))
        {
            MessageBox.Show(this, "Enter a nine-digit ID.", "galviTo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Connecting to this computer's own ID is refused.
        if (id == App.Service.Status?.PointId)
        {
            MessageBox.Show(this, "That is this computer.", "galviTo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The window title uses the listed name when the ID is known, otherwise the formatted ID.
        var name = App.Service.Points.FirstOrDefault(p => p.Id == id)?.Name ?? Format.PointId(id);
        new ViewerWindow(id, name).Show();
    }

    private void IdBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter works only while the ID button is enabled, that is, while the service is
        // connected.
        if (e.Key == Key.Enter && ConnectIdButton.IsEnabled) ConnectId_Click(sender, e);
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => App.OpenSettingsElevated();

    private void ServiceLog_Click(object sender, RoutedEventArgs e) => App.OpenLogElevated();

    private void Admin_Click(object sender, RoutedEventArgs e)
    {
        // Only one admin window exists at a time; a later click just brings it to the front.
        if (_admin is null)
        {
            _admin = new AdminWindow { Owner = this };
            _admin.Closed += (_, _) => _admin = null;
            _admin.Show();
        }
        _admin.Activate();
    }

    /// <summary>
    /// Asks the service to end the incoming remote session.
    /// </summary>
    private async void EndSession_Click(object sender, RoutedEventArgs e)
    {
        // A failed request is silently ignored, and the incoming bar changes only when Refresh
        // runs on a new status.
        try
        {
            await App.Service.Request(new JsonObject { ["cmd"] = "end_incoming_session" });
        }
        catch (ServiceException)
        {
        }
    }
}

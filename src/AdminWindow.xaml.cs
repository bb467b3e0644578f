/*
 * Administrators use this WPF window to manage connected points, enrollment codes and a paged
 * security log. Every server call goes through Run, which sends a JSON operation to
 * App.Service.Admin and returns its "result" node. On a ServiceException, Run shows a warning and
 * returns null, so callers treat null as failure. The points list follows the service's
 * PointsChanged event, the codes list reloads on each tab visit and after a create or delete, and
 * the audit list loads on its first visit and then grows page by page. Service events are
 * subscribed in the constructor and unsubscribed on Closed, and the window closes itself once
 * status no longer shows an admin connection.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace GalviTo;

/// <summary>
/// Every field but Id is display text built by LoadCodes, and Id is what delete_code sends.
/// </summary>
public sealed record CodeRow(long Id, string Hint, string Created, string Expires, string Uses, string State);
/// <summary>
/// Id is the log entry's id, and the last row's Id is the cursor for the next page.
/// </summary>
public sealed record AuditRow(long Id, string Time, string Event, string Actor, string Target, string Detail, string Address);

/// <summary>
/// Points, enrollment codes, security log, switched by a tab. Every action goes over
/// the admin connection.
/// </summary>
public partial class AdminWindow : Window
{
    /// <summary>
    /// Rows gather across pages here, and only RefreshAudit_Click clears them.
    /// </summary>
    readonly ObservableCollection<AuditRow> _audit = new();

    public AdminWindow()
    {
        InitializeComponent();
        AuditList.ItemsSource = _audit;

        App.Service.PointsChanged += RefreshPoints;
        App.Service.StatusChanged += OnStatus;
        // Unsubscribing here stops the service from holding this window and calling into it after
        // it closes.
        Closed += (_, _) =>
        {
            App.Service.PointsChanged -= RefreshPoints;
            App.Service.StatusChanged -= OnStatus;
        };

        // The list is filled once now rather than waiting for the first PointsChanged.
        RefreshPoints();
    }

    private void OnStatus()
    {
        var s = App.Service.Status;
        // A null status counts the same as lost admin rights.
        if (s is null || !s.IsConnected || !s.IsAdmin) Close();
    }

    /// <summary>Run an admin action, telling the user if the server refuses.</summary>
    private async Task<JsonNode?> Run(JsonObject op)
    {
        try
        {
            // A missing reply or a missing "result" also gives null, the same as a refused action.
            return (await App.Service.Admin(op))?["result"];
        }
        catch (ServiceException ex)
        {
            MessageBox.Show(this, ex.Code switch
            {
                "last_admin" => "The organization must keep at least one administrator.",
                "not_admin" => "This computer is no longer an administrator.",
                _ => ex.Message
            }, "galviTo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource != Tabs) return;     // only the tab control's own events

        if (Tabs.SelectedIndex == 1) await LoadCodes();
        // The audit tab loads only while the list is empty, so returning to it keeps the pages
        // already fetched, while codes reload on every visit.
        if (Tabs.SelectedIndex == 2 && _audit.Count == 0) await LoadAudit(null);
    }

    // ---- points ------------------------------------------------------------

    private void RefreshPoints()
    {
        // The selection is kept by Id because the rebuilt list holds new objects, and if that
        // point is gone, FirstOrDefault gives null and nothing stays selected.
        var selected = (PointsList.SelectedItem as PointInfo)?.Id;

        var rows = App.Service.Points
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        PointsList.ItemsSource = rows;
        PointsList.SelectedItem = rows.FirstOrDefault(p => p.Id == selected);

        // This call is explicit because when the selection stays null, SelectionChanged does not
        // fire.
        UpdatePointButtons();
    }

    private void UpdatePointButtons()
    {
        var p = PointsList.SelectedItem as PointInfo;
        GrantButton.IsEnabled = p is not null && !p.IsAdmin;
        RemoveAdminButton.IsEnabled = p is not null && p.IsAdmin;
        RevokeButton.IsEnabled = p is not null;
    }

    private void PointsList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        UpdatePointButtons();

    private async void Grant_Click(object sender, RoutedEventArgs e)
    {
        if (PointsList.SelectedItem is not PointInfo p) return;
        // No local reload follows, so the list changes only through PointsChanged.
        await Run(new JsonObject { ["op"] = "set_admin", ["id"] = p.Id, ["admin"] = true });
    }

    private async void RemoveAdmin_Click(object sender, RoutedEventArgs e)
    {
        if (PointsList.SelectedItem is not PointInfo p) return;
        await Run(new JsonObject { ["op"] = "set_admin", ["id"] = p.Id, ["admin"] = false });
    }

    private async void Revoke_Click(object sender, RoutedEventArgs e)
    {
        if (PointsList.SelectedItem is not PointInfo p) return;

        if (MessageBox.Show(this,
                $"Revoke \"{p.Name}\" ({p.IdText})?\n\n" +
                "It is disconnected immediately and needs a new enrollment code to come back.",
                "galviTo", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        await Run(new JsonObject { ["op"] = "revoke_point", ["id"] = p.Id });
    }

    // ---- enrollment codes ----------------------------------------------------

    private async Task LoadCodes()
    {
        var r = await Run(new JsonObject { ["op"] = "list_codes" });
        if (r is null) return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var rows = r["codes"]!.AsArray().Select(c =>
        {
            long? expires = (long?)c!["expires_at"];
            int? maxUses = (int?)c["max_uses"];
            int uses = (int)c["uses"]!;

            // Expiry is tested first, so a code whose expires_at equals now and whose uses are 3
            // of 3 shows "Expired", not "Used up".
            string state =
                expires is { } exp && exp <= now ? "Expired" :
                maxUses is { } max && uses >= max ? "Used up" :
                "Active";

            // The hint follows a fixed masked prefix, and a null max_uses shows the count as
            // unlimited.
            return new CodeRow(
                (long)c["id"]!,
                "····-····-" + (string)c["hint"]!,
                Format.Time((long)c["created_at"]!),
                expires is { } e ? Format.Time(e) : "Never",
                maxUses is { } m ? $"{uses} of {m}" : $"{uses} (unlimited)",
                state);
        }).ToList();
        CodesList.ItemsSource = rows;
    }

    private static JsonNode? TagNumber(ComboBox box)
    {
        // An empty Tag means no limit and is sent as JSON null, so a Tag of "3600" becomes 3600,
        // and a non-numeric Tag makes long.Parse throw.
        var tag = (string?)((ComboBoxItem)box.SelectedItem).Tag;
        return string.IsNullOrEmpty(tag) ? null : long.Parse(tag);
    }

    private async void CreateCode_Click(object sender, RoutedEventArgs e)
    {
        var r = await Run(new JsonObject
        {
            ["op"] = "create_code",
            ["max_uses"] = TagNumber(UsesBox),
            ["expires_in_secs"] = TagNumber(ExpiryBox)
        });
        if (r is null) return;

        // Only the create reply carries the full secret, while the list shows just its hint.
        NewCodeBox.Text = (string?)r["secret"];
        NewCodePanel.Visibility = Visibility.Visible;
        await LoadCodes();
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        // A COMException, which WPF raises when the clipboard cannot be opened, is swallowed, and
        // nothing is copied.
        try { System.Windows.Clipboard.SetText(NewCodeBox.Text); }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    private void CodesList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        DeleteCodeButton.IsEnabled = CodesList.SelectedItem is not null;

    private async void DeleteCode_Click(object sender, RoutedEventArgs e)
    {
        if (CodesList.SelectedItem is not CodeRow c) return;
        // The list reloads only when the delete succeeded.
        if (await Run(new JsonObject { ["op"] = "delete_code", ["id"] = c.Id }) is not null)
            await LoadCodes();
    }

    // ---- audit ---------------------------------------------------------------------

    /// <summary>Who did it: the point's ID, with its name when one is given.</summary>
    private static string Who(JsonNode entry, string id, string name)
    {
        // Without a numeric id the cell is empty, even when a name is present.
        var numeric = (uint?)entry[id];
        var label = (string?)entry[name];
        if (numeric is null) return "";
        return label is null ? Format.PointId(numeric.Value) : $"{label} ({Format.PointId(numeric.Value)})";
    }

    private async Task LoadAudit(long? before)
    {
        // A null before_id asks for the first page, and each request asks for at most 200 entries.
        var r = await Run(new JsonObject { ["op"] = "audit", ["before_id"] = before, ["limit"] = 200 });
        if (r is null) return;

        var entries = r["entries"]!.AsArray();
        foreach (var x in entries)
            _audit.Add(new AuditRow(
                (long)x!["id"]!,
                Format.Time((long)x["at"]!),
                ((string?)x["event"] ?? "").Replace('_', ' '),
                Who(x, "actor", "actor_name"),
                Who(x, "target", "target_name"),
                (string?)x["detail"] ?? "",
                (string?)x["remote_addr"] ?? ""));

        // Only a full page of 200 enables More, so exactly 200 remaining entries cost one extra
        // fetch that comes back empty.
        MoreAuditButton.IsEnabled = entries.Count == 200;
    }

    private async void RefreshAudit_Click(object sender, RoutedEventArgs e)
    {
        _audit.Clear();
        await LoadAudit(null);
    }

    private async void MoreAudit_Click(object sender, RoutedEventArgs e)
    {
        if (_audit.Count > 0)
            await LoadAudit(_audit[^1].Id);
    }
}

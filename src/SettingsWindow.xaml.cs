/*
 * Shows the service's enrollment, name and password state and sends changes to it through
 * App.Service.Request. Refresh redraws the texts and button states from App.Service.Status on each
 * StatusChanged, filling the editable boxes only the first time. Every command goes through Run,
 * which disables the window while the request is pending and turns failures into messages. An
 * "organization_required" failure reveals an extra field whose value the next Enroll click adds to
 * the command.
 */
using System.Text.Json.Nodes;
using System.Windows;

namespace GalviTo;

/// <summary>
/// Enrollment, name and password. These administer this computer as a
/// whole, hence admin rights.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Once set, later refreshes leave the host, port and name boxes alone so they never overwrite
    /// what the user is typing.
    /// </summary>
    private bool _filled;

    public SettingsWindow()
    {
        InitializeComponent();
        App.Service.StatusChanged += Refresh;
        // Unsubscribing on close stops the service client from holding and refreshing a window
        // that is gone.
        Closed += (_, _) => App.Service.StatusChanged -= Refresh;
        Refresh();
    }

    private void Refresh()
    {
        var status = App.Service.Status;
        bool running = status != null;
        EnrollButton.IsEnabled = NameButton.IsEnabled =
            SetPasswordButton.IsEnabled = running;
        // Clearing is offered only while the service runs and reports a password; running already
        // means status is not null here.
        ClearPasswordButton.IsEnabled = running && status!.HasPassword;
        if (status == null)
        {
            ShowNotice("The galviTo service is not running.");
            return;
        }
        // The buttons stay enabled without elevation; the notice only warns.
        if (!status.CallerElevated)
            ShowNotice("Administrator rights are required to change these settings.");
        else
            Notice.Visibility = Visibility.Collapsed;
        // Any connection value other than the three listed, null included, reads as not enrolled.
        ServerState.Text = status.Connection switch
        {
            "connected" => $"Enrolled in \"{status.Organization}\" at {status.ServerHost}:" +
                           $"{status.ServerPort}. Enrolling again replaces this enrollment " +
                           $"and assigns a new ID.",
            "connecting" => $"Enrolled at {status.ServerHost}:{status.ServerPort} (not " +
                            $"connected right now). Enrolling again replaces this enrollment " +
                            $"and assigns a new ID.",
            "revoked" => "This computer was removed from the organization. Enroll it again " +
                         "with a new code.",
            _ => "This computer is not enrolled yet."
        };
        PasswordState.Text = status.HasPassword
            ? "A password is set. Without it, a controller must be authorized by the person " +
              "at this computer."
            : "No password is set: any computer of the organization can control this one " +
              "without asking.";
        if (!_filled)
        {
            _filled = true;
            HostBox.Text = status.ServerHost ?? "";
            // Without a known server port the box starts at 443.
            PortBox.Text = (status.ServerPort ?? 443).ToString();
            NameBox.Text = status.Name;
        }
    }

    private void ShowNotice(string text)
    {
        Notice.Text = text;
        Notice.Visibility = Visibility.Visible;
    }

    private async Task<bool> Run(JsonObject command)
    {
        // The window is disabled while waiting; the finally block re-enables it on every path.
        IsEnabled = false;
        try
        {
            await App.Service.Request(command);
            return true;
        }
        catch (ServiceException e) when (e.Code == "organization_required")
        {
            // No message box here: the field appears and the next Enroll click sends its text as
            // "organization".
            OrganizationPanel.Visibility = Visibility.Visible;
            // Enabled before Focus because a disabled window's controls cannot take focus.
            IsEnabled = true;
            OrganizationBox.Focus();
            return false;
        }
        catch (ServiceException e)
        {
            MessageBox.Show(this, Describe(e), "galviTo",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Known codes get fixed wording, "unreachable" adds the service's own message, and any other
    /// code shows that message unchanged.
    /// </summary>
    private static string Describe(ServiceException e) => e.Code switch
    {
        "invalid_code" => "The code is not valid, has expired or has already been used.",
        "rate_limited" => "Too many failed attempts. Try again in a few minutes.",
        "invalid_organization" => "Enter a valid organization name.",
        "unreachable" => "The server could not be reached.\n\n" + e.Message,
        _ => e.Message
    };

    private async void Enroll_Click(object? sender, RoutedEventArgs e)
    {
        // "0", "70000" or "abc" stop here before any request is sent.
        if (!int.TryParse(PortBox.Text.Trim(), out int port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "Enter a valid port.", "galviTo",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var command = new JsonObject
        {
            ["cmd"] = "enroll",
            ["host"] = HostBox.Text.Trim(),
            ["port"] = port,
            ["code"] = CodeBox.Text.Trim()
        };
        // The organization is only asked for when the code alone is ambiguous.
        if (OrganizationPanel.Visibility == Visibility.Visible &&
            OrganizationBox.Text.Trim().Length > 0)
            command["organization"] = OrganizationBox.Text.Trim();
        // After a successful enrollment the used code is cleared and the organization field is
        // hidden again.
        if (await Run(command))
        {
            CodeBox.Clear();
            OrganizationPanel.Visibility = Visibility.Collapsed;
            MessageBox.Show(this, "This computer is now enrolled.", "galviTo",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// A rename shows nothing on success; failures still surface through Run.
    /// </summary>
    private async void Name_Click(object? sender, RoutedEventArgs e) =>
        await Run(new JsonObject { ["cmd"] = "set_name", ["name"] = NameBox.Text.Trim() });

    private async void SetPassword_Click(object? sender, RoutedEventArgs e)
    {
        // Only equality is checked, so two empty boxes reach the service unchanged.
        if (PasswordBox1.Password != PasswordBox2.Password)
        {
            MessageBox.Show(this, "The two passwords are different.", "galviTo",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (await Run(new JsonObject
            { ["cmd"] = "set_password", ["password"] = PasswordBox1.Password }))
        {
            PasswordBox1.Clear();
            PasswordBox2.Clear();
        }
    }

    private async void ClearPassword_Click(object? sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Without a password, any computer of the organization can control this one " +
                "without asking. Remove the password?", "galviTo",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await Run(new JsonObject { ["cmd"] = "set_password", ["password"] = null });
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}

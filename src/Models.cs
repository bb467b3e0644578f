/*
 * Turns JSON nodes from the service into immutable records for the service status and for rows of
 * the point list, plus an exception that carries a service error code. Each Parse method reads
 * fields by key and substitutes a default ("", "not_enrolled" or false) when a key is missing or
 * null, so a sparse reply still yields a usable record.
 */
using System.Text.Json.Nodes;

namespace GalviTo;

public sealed record ServiceStatus(
    string Version,
    string Connection,
    string? LastError,
    string? ServerHost,
    int? ServerPort,
    uint? PointId,
    string Name,
    string? Organization,
    bool IsAdmin,
    bool HasPassword,
    uint? IncomingControllerId,
    string? IncomingControllerName,
    string? PendingUpdate,
    bool CallerElevated)
{
    /// <summary>
    /// Only "connected" counts here; "connecting" is enrolled but not connected, and any other
    /// string, including the "not_enrolled" default, makes both properties false.
    /// </summary>
    public bool IsConnected => Connection == "connected";
    public bool IsEnrolled => Connection is "connected" or "connecting";

    public static ServiceStatus Parse(JsonNode node)
    {
        // When the reply has no "incoming" object, the ?. chains below leave both controller
        // fields null.
        var incoming = node["incoming"];

        return new ServiceStatus(
            node["version"]?.GetValue<string>() ?? "",
            node["connection"]?.GetValue<string>() ?? "not_enrolled",
            node["last_error"]?.GetValue<string>(),
            node["server_host"]?.GetValue<string>(),
            node["server_port"]?.GetValue<int?>(),
            node["point_id"]?.GetValue<uint?>(),
            node["name"]?.GetValue<string>() ?? "",
            node["organization"]?.GetValue<string>(),
            node["is_admin"]?.GetValue<bool?>() ?? false,
            node["has_password"]?.GetValue<bool?>() ?? false,
            incoming?["controller_id"]?.GetValue<uint?>(),
            incoming?["controller_name"]?.GetValue<string>(),
            node["pending_update"]?.GetValue<string>(),
            node["caller_elevated"]?.GetValue<bool?>() ?? false);
    }
}

/// <summary>One row of the point list.</summary>
public sealed record PointInfo(uint Id, string Name, bool Online, bool IsAdmin, string? Version)
{
    public string VersionText => Version ?? "";
    /// <summary>
    /// Grouped through Format.PointId, so Id 123456789 shows as "123 456 789".
    /// </summary>
    public string IdText => Format.PointId(Id);
    public string State => Online ? "Online" : "Offline";
    public string Role => IsAdmin ? "Administrator" : "";

    /// <summary>
    /// Unlike every other field, "id" has no default and is cast directly from the node.
    /// </summary>
    public static PointInfo Parse(JsonNode node) => new(
        (uint)node["id"]!,
        node["name"]?.GetValue<string>() ?? "",
        node["online"]?.GetValue<bool?>() ?? false,
        node["is_admin"]?.GetValue<bool?>() ?? false,
        node["version"]?.GetValue<string>());
}

public sealed class ServiceException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Kept apart from Message so callers can branch on the code rather than on the text.
    /// </summary>
    public string Code { get; } = code;
}

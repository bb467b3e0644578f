/*
 * Keeps one native control connection to the service open and turns its JSON messages into state
 * and completed requests. Messages arrive through the callback, are parsed there and then handled
 * on the dispatcher, so Status, Points, the events and request results all change on that
 * dispatcher's thread. Request gives each command a fresh id and parks a TaskCompletionSource
 * under it until a matching "response" arrives. A "disconnected" message clears the state, fails
 * every waiting request and starts a two-second timer that reopens the connection.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using static GalviTo.Native;

namespace GalviTo;

/// <summary>
/// The control panel's link to the one galviTo service: reach the same
/// point list, start sessions, administer. It opens its
/// own service connection; closing the panel never ends or leaves a session.
/// </summary>
public sealed class ServiceClient : IDisposable
{
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Held in a field so the delegate passed to the native side stays reachable for as long as the
    /// connection may call it.
    /// </summary>
    private readonly JsonCallback _callback;
    private readonly DispatcherTimer _reconnect;
    private IntPtr _handle;
    private long _nextId;
    private bool _disposed;
    private readonly ConcurrentDictionary<ulong, TaskCompletionSource<JsonNode?>> _pending = new();

    /// <summary>Null while the service is not running.</summary>
    public ServiceStatus? Status { get; private set; }
    /// <summary>False while the control service is not running.</summary>
    public bool ServiceAvailable { get; private set; }
    public IReadOnlyList<PointInfo> Points { get; private set; } = Array.Empty<PointInfo>();
    /// <summary>Raised whenever the point list changed.</summary>
    public event Action? PointsChanged;
    /// <summary>Raised whenever the status changed.</summary>
    public event Action? StatusChanged;

    public ServiceClient(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        _callback = OnMessage;
        _reconnect = new DispatcherTimer(
            TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => Open(), dispatcher);
        // This DispatcherTimer constructor starts the timer at once, so it is stopped here and
        // runs only after a disconnect.
        _reconnect.Stop();
        Open();
    }

    private void Open()
    {
        _reconnect.Stop();
        if (_disposed) return;
        // Closing first means a reconnect never leaves the previous native handle open.
        Close();
        _handle = gdesk_control_open(_callback, IntPtr.Zero);
    }

    private void Close()
    {
        if (_handle != IntPtr.Zero)
        {
            gdesk_control_close(_handle);
            _handle = IntPtr.Zero;
        }
    }

    private void OnMessage(nint context, nint json)
    {
        JsonNode? node;
        // Anything that fails to parse is dropped without a trace.
        try { node = JsonNode.Parse(Utf8(json)); }
        catch { return; }
        if (node == null) return;
        // Deferring to the dispatcher keeps every property change and event on the UI thread.
        _dispatcher.BeginInvoke(new Action(() => Handle(node)));
    }

    private void Handle(JsonNode node)
    {
        if (_disposed) return;
        switch ((string?)node["type"])
        {
            case "status":
                ServiceAvailable = true;
                Status = ServiceStatus.Parse(node["status"]);
                StatusChanged?.Invoke();
                break;
            case "points":
                Points = node["points"]!.AsArray().Select(p => PointInfo.Parse(p!)).ToList();
                PointsChanged?.Invoke();
                break;
            case "response":
                // TryRemove makes each waiting task complete at most once; a response whose id is
                // not pending is ignored.
                if (_pending.TryRemove((ulong)node["id"]!, out var waiting))
                {
                    // A failed response with no error code becomes ServiceException("internal",
                    // "The request failed.").
                    if ((bool?)node["ok"] == true) waiting.TrySetResult(node["data"]);
                    else waiting.TrySetException(new ServiceException(
                        (string?)node["error"] ?? "internal",
                        (string?)node["message"] ?? "The request failed."));
                }
                break;
            case "disconnected":
                ServiceAvailable = false;
                Status = null;
                Points = Array.Empty<PointInfo>();
                // Requests still waiting can no longer get their response, so each one fails with
                // service_unavailable.
                foreach (ulong id in _pending.Keys)
                    if (_pending.TryRemove(id, out var orphan))
                        orphan.TrySetException(new ServiceException(
                            "service_unavailable", "The galviTo service is not running."));
                StatusChanged?.Invoke();
                PointsChanged?.Invoke();
                // Open stops the timer again, so after one tick it runs again only on a further
                // "disconnected" message.
                _reconnect.Start();
                break;
        }
    }

    /// <summary>
    /// Sends one command (the client fills in the id) and waits for its
    /// response; failures surface as <see cref="ServiceException"/>.
    /// </summary>
    public Task<JsonNode?> Request(JsonObject command)
    {
        // The increment is atomic, so concurrent callers never share an id; the first id is 1.
        ulong id = (ulong)Interlocked.Increment(ref _nextId);
        command["id"] = id;
        var waiting = new TaskCompletionSource<JsonNode?>();
        // The entry exists before the send, so a response arriving immediately still finds it.
        _pending[id] = waiting;
        // With no handle or a nonzero send result, the returned task is already faulted and
        // callers see the error when they await it.
        if (_handle == IntPtr.Zero ||
            gdesk_control_send(_handle, command.ToJsonString()) != 0)
        {
            _pending.TryRemove(id, out _);
            waiting.TrySetException(new ServiceException(
                "service_unavailable", "The galviTo service is not running."));
        }
        return waiting.Task;
    }

    /// <summary>Runs an administration sub-operation.</summary>
    public Task<JsonNode?> Admin(JsonObject op) =>
        Request(new JsonObject { ["cmd"] = "admin", ["op"] = op });

    public void Dispose()
    {
        // Set first so handlers already queued on the dispatcher return early and a pending timer
        // tick cannot reopen.
        _disposed = true;
        _reconnect.Stop();
        Close();
    }
}

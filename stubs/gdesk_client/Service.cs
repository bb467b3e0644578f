// A STAND-IN, not the real thing: a plain replacement for the native client library gdesk_client
// of the galviTo service, so that the program starts and its jobs can be tried without the service.
// There is no server here and no other computer: the organization, its points, codes and audit log
// are kept in one JSON file of this user's, the "remote computer" a viewer shows is this same
// machine, and its picture is generated, not decoded video.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GdeskClient;

/// <summary>The six functions the program calls, with the signatures of its Native.cs.</summary>
public static unsafe class Exports
{
    [UnmanagedCallersOnly(EntryPoint = "gdesk_control_open", CallConvs = [typeof(CallConvCdecl)])]
    public static nint ControlOpen(nint callback, nint context) =>
        Guard(() => Handle(Service.OpenControl(callback, context)), 0);

    [UnmanagedCallersOnly(EntryPoint = "gdesk_control_send", CallConvs = [typeof(CallConvCdecl)])]
    public static int ControlSend(nint handle, nint json) =>
        Guard(() => Service.Handle((Channel)Target(handle)!, Marshal.PtrToStringUTF8(json) ?? ""), -1);

    [UnmanagedCallersOnly(EntryPoint = "gdesk_control_close", CallConvs = [typeof(CallConvCdecl)])]
    public static void ControlClose(nint handle) => Guard(() => Close(handle), 0);

    [UnmanagedCallersOnly(EntryPoint = "gdesk_viewer_open", CallConvs = [typeof(CallConvCdecl)])]
    public static nint ViewerOpen(nint pipe, nint frames, nint events, nint context) =>
        Guard(() => Handle(new ViewerSession(frames, events, context).Start()), 0);

    [UnmanagedCallersOnly(EntryPoint = "gdesk_viewer_send", CallConvs = [typeof(CallConvCdecl)])]
    public static int ViewerSend(nint handle, nint json) =>
        Guard(() => ((ViewerSession)Target(handle)!).Handle(Marshal.PtrToStringUTF8(json) ?? ""), -1);

    [UnmanagedCallersOnly(EntryPoint = "gdesk_viewer_close", CallConvs = [typeof(CallConvCdecl)])]
    public static void ViewerClose(nint handle) => Guard(() => Close(handle), 0);

    private static nint Handle(Channel channel) => GCHandle.ToIntPtr(GCHandle.Alloc(channel));

    private static object? Target(nint handle) => GCHandle.FromIntPtr(handle).Target;

    private static int Close(nint handle)
    {
        var gc = GCHandle.FromIntPtr(handle);
        ((Channel)gc.Target!).Close();
        gc.Free();
        return 0;
    }

    /// <summary>No exception may cross into native code: a failure gives the fallback.</summary>
    private static T Guard<T>(Func<T> call, T fallback)
    {
        try { return call(); }
        catch (Exception) { return fallback; }
    }
}

/// <summary>One open handle: its JSON messages reach the callback in order, on a thread of its own.</summary>
internal class Channel
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private readonly nint _callback, _context;

    public Channel(nint callback, nint context)
    {
        (_callback, _context) = (callback, context);
        _thread = new Thread(() => { foreach (var work in _queue.GetConsumingEnumerable()) work(); }) { IsBackground = true };
        _thread.Start();
    }

    protected nint Context => _context;

    /// <summary>Work posted after Close is dropped.</summary>
    public void Post(Action work)
    {
        try { _queue.Add(work); }
        catch (InvalidOperationException) { }
    }

    /// <summary>The JSON goes out as UTF-8 and is freed when the callback returns.</summary>
    public unsafe void Emit(JsonNode message)
    {
        var json = message.ToJsonString();
        Post(() =>
        {
            var text = Marshal.StringToCoTaskMemUTF8(json);
            try { ((delegate* unmanaged[Cdecl]<nint, nint, void>)_callback)(_context, text); }
            finally { Marshal.FreeCoTaskMem(text); }
        });
    }

    /// <summary>Once this returns, the callbacks are called no more.</summary>
    public virtual void Close()
    {
        _queue.CompleteAdding();
        if (Thread.CurrentThread != _thread) _thread.Join();
        Service.Closed(this);
    }
}

internal sealed class Refused(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// The service as this process sees it. Its state lives in one JSON file in this user's local
/// application data, so that every instance of the program sees one service; when another
/// instance changes the file, status and points are pushed again.
/// </summary>
internal static class Service
{
    private const string Version = "26.344.3";
    private const int LockSeconds = 300;

    /// <summary>Guards the state and every session of this process.</summary>
    internal static readonly object Lock = new();
    private static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "gdesk_client", "service.json");
    private static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "galviTo", "logs", "service.log");

    private static readonly List<Channel> Controls = [];
    private static readonly List<ViewerSession> Sessions = [];
    /// <summary>The state file's text as this process last wrote or read it; declared before _state, which sets it.</summary>
    private static string _written = "";
    private static JsonObject _state = Load();
    private static FileSystemWatcher? _watcher;
    private static int _pipes;
    private static int _wrongPasswords;
    private static DateTime _lockedUntil;

    public static Channel OpenControl(nint callback, nint context)
    {
        var control = new Channel(callback, context);
        lock (Lock)
        {
            Controls.Add(control);
            Watch();
            Push(control);
        }
        return control;
    }

    public static void Closed(Channel channel)
    {
        lock (Lock)
        {
            Controls.Remove(channel);
            if (channel is ViewerSession session && Sessions.Remove(session) && session.Established) PushAll();
        }
    }

    public static int Handle(Channel control, string json)
    {
        var command = JsonNode.Parse(json)!.AsObject();
        Log("control", command);
        var response = new JsonObject { ["type"] = "response", ["id"] = command["id"]?.DeepClone() };
        lock (Lock)
        {
            try
            {
                response["data"] = Run(command, (string?)command["cmd"]);
                response["ok"] = true;
            }
            catch (Refused refused)
            {
                response["ok"] = false;
                response["error"] = refused.Code;
                response["message"] = refused.Message;
            }
            control.Emit(response);
        }
        return 0;
    }

    private static JsonNode? Run(JsonObject command, string? cmd)
    {
        switch (cmd)
        {
            case "enroll":
                var code = ((string?)command["code"])?.Trim() ?? "";
                if (code.Length == 0) throw new Refused("invalid_code", "The enrollment code is not valid.");
                var organization = ((string?)command["organization"])?.Trim() ?? "";
                if (organization.Length == 0)
                    throw new Refused("organization_required", "Name the organization this code belongs to.");
                var id = NewPointId();
                _state["connection"] = "connected";
                _state["server_host"] = (string?)command["host"];
                _state["server_port"] = (int?)command["port"];
                _state["point_id"] = id;
                _state["organization"] = organization;
                _state["points"] = new JsonArray(
                    Point(id, (string)_state["name"]!, true, true, Version),
                    Point(NewPointId(), "Remote computer (this machine)", true, false, Version),
                    Point(NewPointId(), "Offline computer", false, false, "26.300.1"));
                _state["codes"] = new JsonArray();
                Audit("enrolled", id, (string?)_state["organization"]);
                return Changed(null);

            case "set_name":
                var name = (string?)command["name"] ?? "";
                _state["name"] = name;
                if (Self() is { } self) self["name"] = name;
                Audit("renamed", (uint?)_state["point_id"], name);
                return Changed(null);

            case "set_password":
                var password = (string?)command["password"];
                _state["password_hash"] = password is null ? null : Hash(password);
                Audit(password is null ? "password_removed" : "password_set", (uint?)_state["point_id"], null);
                return Changed(null);

            case "end_incoming_session":
                foreach (var session in Sessions.Where(s => s.Established).ToList()) session.End("LocalUserClosed");
                PushAll();
                return null;

            case "connect":
                Connected();
                var target = (uint?)command["target"];
                var point = Points().FirstOrDefault(p => (uint?)p!["id"] == target)
                            ?? throw new Refused("unknown_point", "There is no computer with that ID in the organization.");
                if ((bool?)point["online"] != true) throw new Refused("offline", "That computer is offline.");
                return new JsonObject { ["pipe"] = $"gdesk_client/{target}/{++_pipes}" };

            case "admin":
                Connected();
                if ((bool?)Self()?["is_admin"] != true) throw new Refused("not_admin", "This computer is not an administrator.");
                var op = command["op"] as JsonObject ?? new JsonObject();
                return new JsonObject { ["result"] = Admin(op, (string?)op["op"]) };

            default:
                throw new Refused("unknown_command", $"Unknown command \"{cmd}\".");
        }
    }

    private static JsonNode? Admin(JsonObject op, string? name)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        switch (name)
        {
            case "set_admin":
                var point = Find((uint?)op["id"]);
                var admin = (bool?)op["admin"] ?? false;
                if (!admin && (bool?)point["is_admin"] == true && Points().Count(p => (bool?)p!["is_admin"] == true) == 1)
                    throw new Refused("last_admin", "The organization must keep at least one administrator.");
                point["is_admin"] = admin;
                Audit(admin ? "admin_granted" : "admin_removed", (uint)point["id"]!, null);
                return Changed(new JsonObject());

            case "revoke_point":
                var revoked = Find((uint?)op["id"]);
                Audit("point_revoked", (uint)revoked["id"]!, null);
                Points().Remove(revoked);
                if ((uint?)revoked["id"] == (uint?)_state["point_id"]) _state["connection"] = "revoked";
                return Changed(new JsonObject());

            case "list_codes":
                return new JsonObject { ["codes"] = Codes().DeepClone() };

            case "create_code":
                var secret = string.Join("-", Enumerable.Range(0, 3).Select(_ =>
                    new string(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4))));
                var expiresIn = (long?)op["expires_in_secs"];
                var codeId = Codes().Select(c => (long)c!["id"]!).DefaultIfEmpty(0).Max() + 1;
                Codes().Add((JsonNode)new JsonObject
                {
                    ["id"] = codeId,
                    ["hint"] = secret[^4..],
                    ["created_at"] = now,
                    ["expires_at"] = expiresIn is { } seconds ? now + seconds : null,
                    ["max_uses"] = (int?)op["max_uses"],
                    ["uses"] = 0,
                });
                Audit("code_created", null, secret[^4..]);
                return Changed(new JsonObject { ["id"] = codeId, ["secret"] = secret });

            case "delete_code":
                var code = Codes().FirstOrDefault(c => (long?)c!["id"] == (long?)op["id"])
                           ?? throw new Refused("invalid_code", "There is no such code.");
                Codes().Remove(code);
                Audit("code_deleted", null, (string?)code["hint"]);
                return Changed(new JsonObject());

            case "audit":
                var before = (long?)op["before_id"] ?? long.MaxValue;
                var limit = (int?)op["limit"] ?? 200;
                var entries = _state["audit"]!.AsArray().Where(e => (long)e!["id"]! < before)
                    .Reverse().Take(limit).Select(e => e!.DeepClone());
                return new JsonObject { ["entries"] = new JsonArray(entries.ToArray()) };

            default:
                throw new Refused("unknown_command", $"Unknown administration operation \"{name}\".");
        }
    }

    /// <summary>A password offered to a viewer session: null when right, else the rejection.</summary>
    public static JsonObject? CheckPassword(string? password)
    {
        lock (Lock)
        {
            if (LockedOut() is { } locked) return locked;
            if (password is not null && Hash(password) == (string?)_state["password_hash"])
            {
                _wrongPasswords = 0;
                return null;
            }
            if (++_wrongPasswords < 3)
                return new JsonObject { ["event"] = "rejected", ["reason"] = "wrong_password", ["attempts_left"] = 3 - _wrongPasswords };
            _wrongPasswords = 0;
            _lockedUntil = DateTime.UtcNow.AddSeconds(LockSeconds);
            return LockedOut();
        }
    }

    public static JsonObject? LockedOut() => DateTime.UtcNow < _lockedUntil
        ? new JsonObject { ["event"] = "rejected", ["reason"] = "locked_out", ["seconds"] = (int)(_lockedUntil - DateTime.UtcNow).TotalSeconds + 1 }
        : null;

    public static bool HasPassword
    {
        get { lock (Lock) return _state["password_hash"] is not null; }
    }

    public static void SessionStarted(ViewerSession session)
    {
        lock (Lock)
        {
            Sessions.Add(session);
            PushAll();
        }
    }

    public static void Log(string side, JsonObject command)
    {
        var shown = command.DeepClone().AsObject();
        if (shown.ContainsKey("password")) shown["password"] = "(hidden)";
        try
        {
            lock (LogFile)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {side} {shown.ToJsonString()}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be written never stops the service.
        }
    }

    private static JsonObject Status()
    {
        var status = new JsonObject
        {
            ["version"] = Version,
            ["connection"] = _state["connection"]?.DeepClone(),
            ["server_host"] = _state["server_host"]?.DeepClone(),
            ["server_port"] = _state["server_port"]?.DeepClone(),
            ["point_id"] = _state["point_id"]?.DeepClone(),
            ["name"] = _state["name"]?.DeepClone(),
            ["organization"] = _state["organization"]?.DeepClone(),
            ["is_admin"] = (bool?)Self()?["is_admin"] ?? false,
            ["has_password"] = _state["password_hash"] is not null,
            ["caller_elevated"] = Environment.IsPrivilegedProcess,
        };
        // The controller of a session to this computer is this computer itself.
        if (Sessions.Any(s => s.Established))
            status["incoming"] = new JsonObject { ["controller_id"] = status["point_id"]?.DeepClone(), ["controller_name"] = status["name"]?.DeepClone() };
        return status;
    }

    private static void Push(Channel control)
    {
        control.Emit(new JsonObject { ["type"] = "status", ["status"] = Status() });
        var points = (string?)_state["connection"] == "connected" ? Points().DeepClone() : new JsonArray();
        control.Emit(new JsonObject { ["type"] = "points", ["points"] = points });
    }

    private static void PushAll()
    {
        foreach (var control in Controls) Push(control);
    }

    /// <summary>Writes the state and pushes it, then gives the answer.</summary>
    private static JsonNode? Changed(JsonNode? answer)
    {
        var text = _state.ToJsonString();
        var temporary = StateFile + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, StateFile, overwrite: true);
        _written = text;
        PushAll();
        return answer;
    }

    private static JsonObject Load()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                if (!File.Exists(StateFile)) break;
                var text = File.ReadAllText(StateFile);
                _written = text;
                return JsonNode.Parse(text)!.AsObject();
            }
            catch (IOException)
            {
                Thread.Sleep(50);
            }
        }
        return new JsonObject
        {
            ["connection"] = "not_enrolled",
            ["name"] = Environment.MachineName,
            ["points"] = new JsonArray(),
            ["codes"] = new JsonArray(),
            ["audit"] = new JsonArray(),
        };
    }

    /// <summary>Another instance of the program changed the state: take it on and push it.</summary>
    private static void Watch()
    {
        if (_watcher is not null) return;
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(StateFile)!, Path.GetFileName(StateFile));
        FileSystemEventHandler changed = (_, _) =>
        {
            lock (Lock)
            {
                try
                {
                    if (File.ReadAllText(StateFile) == _written) return;
                    _state = Load();
                    PushAll();
                }
                catch (Exception)
                {
                    // A file caught halfway or unreadable is taken on at its next change.
                }
            }
        };
        _watcher.Changed += changed;
        _watcher.Created += changed;
        _watcher.Renamed += (sender, e) => changed(sender, e);
        _watcher.EnableRaisingEvents = true;
    }

    private static void Connected()
    {
        if ((string?)_state["connection"] != "connected")
            throw new Refused("not_connected", "This computer is not connected to the server.");
    }

    private static JsonArray Points() => _state["points"]!.AsArray();
    private static JsonArray Codes() => _state["codes"]!.AsArray();
    private static JsonObject? Self() => Points().FirstOrDefault(p => (uint?)p!["id"] == (uint?)_state["point_id"]) as JsonObject;

    private static JsonObject Find(uint? id) => Points().FirstOrDefault(p => (uint?)p!["id"] == id) as JsonObject
        ?? throw new Refused("unknown_point", "There is no computer with that ID in the organization.");

    private static JsonObject Point(uint id, string name, bool online, bool admin, string version) => new()
    {
        ["id"] = id, ["name"] = name, ["online"] = online, ["is_admin"] = admin, ["version"] = version,
    };

    private static uint NewPointId() => (uint)RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000);

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static void Audit(string name, uint? target, string? detail)
    {
        var log = _state["audit"]!.AsArray();
        var targetName = Points().FirstOrDefault(p => (uint?)p!["id"] == target)?["name"];
        log.Add((JsonNode)new JsonObject
        {
            ["id"] = log.Select(e => (long)e!["id"]!).DefaultIfEmpty(0).Max() + 1,
            ["at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["event"] = name,
            ["actor"] = _state["point_id"]?.DeepClone(),
            ["actor_name"] = _state["name"]?.DeepClone(),
            ["target"] = target,
            ["target_name"] = targetName?.DeepClone(),
            ["detail"] = detail,
        });
    }
}

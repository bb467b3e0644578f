// A STAND-IN, not the real thing: the viewer side of gdesk_client. The remote computer it shows is
// this same machine; its displays are two made-up monitors with a generated picture, input is only
// written to the service log, and the files it lists and copies are this machine's own.
using System.Text.Json.Nodes;

namespace GdeskClient;

internal sealed class ViewerSession(nint frames, nint events, nint context) : Channel(events, context)
{
    private static readonly (uint Id, string Name, int X, int Width, int Height, bool Primary)[] Monitors =
        [(1, "Display 1", 0, 1280, 720, true), (2, "Display 2", 1280, 1024, 768, false)];

    /// <summary>Each monitor's picture, made once.</summary>
    private static readonly byte[][] Pictures = Monitors.Select(Picture).ToArray();

    private readonly CancellationTokenSource _closing = new();
    private readonly Dictionary<int, CancellationTokenSource> _transfers = [];
    private bool _ended;
    /// <summary>The monitors shown, repainted every second like a still screen.</summary>
    private uint[] _shown = [];
    private Timer? _repaint;

    public bool Established { get; private set; }

    public int Handle(string json)
    {
        var command = JsonNode.Parse(json)!.AsObject();
        Service.Log("viewer", command);
        lock (Service.Lock)
        {
            if (_ended) return 0;
            if ((string?)command["cmd"] == "choose" && !Established) Choose(command);
            else if (Established) Run(command);
        }
        return 0;
    }

    /// <summary>Starts the session: an offer while this computer has a password, else at once.</summary>
    public ViewerSession Start()
    {
        lock (Service.Lock)
        {
            if (Service.LockedOut() is { } locked) Reject(locked);
            else if (Service.HasPassword) Emit(new JsonObject { ["event"] = "offer" });
            else Establish(null);
        }
        return this;
    }

    private void Choose(JsonObject command)
    {
        if ((string?)command["method"] == "authorize")
        {
            Establish("authorized");
            return;
        }
        if (Service.CheckPassword((string?)command["password"]) is { } rejection) Reject(rejection);
        else Establish("password");
    }

    private void Reject(JsonObject rejection)
    {
        _ended = true;
        Emit(rejection);
    }

    private void Establish(string? mode)
    {
        Established = true;
        Emit(new JsonObject { ["event"] = "established", ["mode"] = mode });
        Emit(new JsonObject { ["event"] = "path", ["direct"] = true });
        Emit(new JsonObject { ["event"] = "video_info", ["codec"] = "h264" });
        Emit(new JsonObject
        {
            ["event"] = "monitors",
            ["current"] = Monitors[0].Id,
            ["monitors"] = new JsonArray(Monitors.Select(m => (JsonNode?)new JsonObject
            {
                ["id"] = m.Id, ["name"] = m.Name, ["width"] = m.Width, ["height"] = m.Height, ["primary"] = m.Primary,
            }).ToArray()),
        });
        Show([Monitors[0].Id]);
        _repaint = new Timer(_ => { lock (Service.Lock) if (Established) Show(_shown); }, null, 1000, 1000);
        Emit(Cursor());
        Service.SessionStarted(this);
    }

    /// <summary>The person at this computer ended the session.</summary>
    public void End(string reason)
    {
        lock (Service.Lock)
        {
            Established = false;
            _ended = true;
            _repaint?.Dispose();
            Emit(new JsonObject { ["event"] = "closed", ["reason"] = reason });
        }
    }

    public override void Close()
    {
        _closing.Cancel();
        lock (Service.Lock) _repaint?.Dispose();
        base.Close();
    }

    private void Run(JsonObject command)
    {
        switch ((string?)command["cmd"])
        {
            case "select_monitor":
                Show([(uint?)command["id"] ?? Monitors[0].Id]);
                break;
            case "select_all":
                Emit(new JsonObject
                {
                    ["event"] = "monitor_layout",
                    ["monitors"] = new JsonArray(Monitors.Select(m => (JsonNode?)new JsonObject
                    {
                        ["id"] = m.Id, ["x"] = m.X, ["y"] = 0, ["width"] = m.Width, ["height"] = m.Height,
                    }).ToArray()),
                });
                Show(Monitors.Select(m => m.Id).ToArray());
                break;
            case "drive_share":
                Emit(new JsonObject { ["event"] = "drive", ["drive"] = "Z:" });
                break;
            case "fs_list":
                Emit(List((int?)command["request"], (string?)command["path"] ?? ""));
                break;
            case "fs_mkdir":
                Emit(MakeFolder((int?)command["request"], (string?)command["path"] ?? ""));
                break;
            case "upload":
                Copy((int?)command["transfer"] ?? 0, (string?)command["local"] ?? "", (string?)command["remote_dir"] ?? "");
                break;
            case "download":
                Copy((int?)command["transfer"] ?? 0, (string?)command["remote"] ?? "", (string?)command["local_dir"] ?? "");
                break;
            case "cancel_transfer":
                if (_transfers.TryGetValue((int?)command["transfer"] ?? 0, out var transfer)) transfer.Cancel();
                break;
            // Mouse, keys, wheel, clipboard, settings, audio, drive_stop and ctrl_alt_del are only
            // written to the service log.
        }
    }

    /// <summary>Sends the picture of each monitor shown, as BGRA through the frame callback.</summary>
    private unsafe void Show(uint[] shown)
    {
        _shown = shown;
        foreach (var id in shown)
        {
            var index = Array.FindIndex(Monitors, m => m.Id == id);
            if (index < 0) continue;
            var (width, height) = (Monitors[index].Width, Monitors[index].Height);
            Post(() =>
            {
                fixed (byte* bgra = Pictures[index])
                    ((delegate* unmanaged[Cdecl]<nint, uint, nint, int, int, int, void>)frames)(Context, id, (nint)bgra, width, height, width * 4);
            });
        }
    }

    /// <summary>A plain generated picture: a gradient, tinted differently on each monitor.</summary>
    private static byte[] Picture((uint Id, string Name, int X, int Width, int Height, bool Primary) monitor)
    {
        var (width, height) = (monitor.Width, monitor.Height);
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var at = (y * width + x) * 4;
                pixels[at] = (byte)(x * 255 / width);
                pixels[at + 1] = (byte)(y * 255 / height);
                pixels[at + 2] = (byte)(monitor.Id * 90);
                pixels[at + 3] = 255;
            }
        return pixels;
    }

    /// <summary>A small arrow: black outline, white inside, transparent around it.</summary>
    private static JsonObject Cursor()
    {
        const int size = 16;
        var pixels = new byte[size * size * 4];
        for (var y = 0; y < size; y++)
            for (var x = 0; x <= y / 2 + y / 4; x++)
            {
                var edge = x == 0 || x == y / 2 + y / 4 || y == size - 1;
                var at = (y * size + x) * 4;
                pixels[at] = pixels[at + 1] = pixels[at + 2] = edge ? (byte)0 : (byte)255;
                pixels[at + 3] = 255;
            }
        return new JsonObject
        {
            ["event"] = "cursor", ["visible"] = true, ["bgra"] = Convert.ToBase64String(pixels),
            ["width"] = size, ["height"] = size, ["hot_x"] = 0, ["hot_y"] = 0,
        };
    }

    /// <summary>A folder of this machine; the empty path gives its drives.</summary>
    private static JsonObject List(int? request, string path)
    {
        var answer = new JsonObject { ["event"] = "fs_listing", ["request"] = request, ["path"] = path };
        try
        {
            var entries = path.Length == 0
                ? DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => (JsonNode?)new JsonObject { ["name"] = d.Name, ["is_dir"] = true })
                : new DirectoryInfo(path).EnumerateFileSystemInfos().Select(e => (JsonNode?)new JsonObject
                {
                    ["name"] = e.Name,
                    ["is_dir"] = e is DirectoryInfo,
                    ["size"] = e is FileInfo file ? file.Length : 0,
                    ["modified"] = new DateTimeOffset(e.LastWriteTimeUtc).ToUnixTimeSeconds(),
                });
            answer["entries"] = new JsonArray(entries.ToArray());
        }
        catch (UnauthorizedAccessException)
        {
            answer["error"] = "Access denied.";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or System.Security.SecurityException)
        {
            answer["error"] = ex.Message;
        }
        return answer;
    }

    private static JsonObject MakeFolder(int? request, string path)
    {
        var answer = new JsonObject { ["event"] = "fs_done", ["request"] = request };
        try
        {
            if (Path.Exists(path)) answer["error"] = "A file or folder with that name already exists.";
            else Directory.CreateDirectory(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            answer["error"] = ex.Message;
        }
        return answer;
    }

    /// <summary>
    /// Copies a file or a whole folder into a folder of this machine, in the background, with a
    /// transfer event as it goes and one at its end: done, failed with its error, or cancelled.
    /// </summary>
    private void Copy(int id, string source, string folder)
    {
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        _transfers[id] = cancel;
        Task.Run(() =>
        {
            long done = 0, total = 0;
            int filesDone = 0, filesTotal = 0;
            string? name = null, partial = null;
            var reported = DateTime.MinValue;
            void Report(string state, string? error = null) => Emit(new JsonObject
            {
                ["event"] = "transfer", ["transfer"] = id, ["state"] = state, ["done"] = done, ["total"] = total,
                ["files_done"] = filesDone, ["files_total"] = filesTotal, ["name"] = name, ["error"] = error,
            });
            try
            {
                var target = Path.Combine(folder, Path.GetFileName(source.TrimEnd('\\', '/')));
                var files = new List<(string From, string To)>();
                if (Directory.Exists(source))
                {
                    foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories).Prepend(source).ToList())
                        Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
                    files.AddRange(Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                        .Select(f => (f, Path.Combine(target, Path.GetRelativePath(source, f)))));
                }
                else files.Add((source, target));
                total = files.Sum(f => new FileInfo(f.From).Length);
                filesTotal = files.Count;
                Report("running");
                var buffer = new byte[1 << 20];
                foreach (var (from, to) in files)
                {
                    name = Path.GetFileName(from);
                    using (var input = File.OpenRead(from))
                    using (var output = new FileStream(to, FileMode.CreateNew))
                    {
                        partial = to;
                        int read;
                        while ((read = input.Read(buffer)) > 0)
                        {
                            cancel.Token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            done += read;
                            if (DateTime.UtcNow - reported < TimeSpan.FromMilliseconds(200)) continue;
                            reported = DateTime.UtcNow;
                            Report("running");
                        }
                    }
                    partial = null;
                    filesDone++;
                }
                Report("done");
            }
            catch (OperationCanceledException)
            {
                try { if (partial is not null) File.Delete(partial); }
                catch (IOException) { }
                Report("cancelled");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Report("failed", ex is UnauthorizedAccessException ? "Access denied." : ex.Message);
            }
            finally
            {
                lock (Service.Lock) _transfers.Remove(id);
            }
        });
    }
}

using System.IO;
using System.Text.Json.Nodes;

namespace GalviTo;

/// <summary>
/// Which drives or folders of this computer may be shared, and whether they may be changed.
/// </summary>
public sealed record DriveChoice(bool AllDisks, IReadOnlyList<string> Folders, bool Writable)
{
    /// <summary>
    /// The out-of-the-box answer: no drive and no folder shared, read-only.
    /// </summary>
    public static DriveChoice Default { get; } = new(false, Array.Empty<string>(), false);

    /// <summary>
    /// The drives or folders the choice makes reachable, as group name and local folder
    /// pairs: one group per ready fixed or removable drive for "all disks", one per chosen
    /// folder otherwise.  Folders that no longer exist are skipped.
    /// </summary>
    public List<(string name, string path)> Shares()
    {
        var shares = new List<(string name, string path)>();
        if (AllDisks)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady is asked only of fixed and removable drives. Any exception from a
                    // drive skips just that drive.
                    if ((drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.Fixed) || !drive.IsReady)
                        continue;
                    // A drive name such as "C:\" becomes the group "C", and its root "C:\" is what
                    // gets shared.
                    Add(drive.Name.TrimEnd('\\', ':'), drive.RootDirectory.FullName);
                }
                catch
                {
                    // A drive that rejects the question is simply skipped.
                }
            }
        }
        else
        {
            foreach (var path in Folders)
            {
                if (!Directory.Exists(path)) continue;
                // A drive root such as "D:\" has no file name, so it falls back to the path
                // without separators: "D".
                var folder = Path.GetFileName(path.TrimEnd('\\', '/'));
                Add(folder.Length > 0 ? folder : path.TrimEnd('\\', '/', ':'), path);
            }
        }
        return shares;

        // Group names carry no path separators or control characters, and no two are alike.
        void Add(string wanted, string path)
        {
            var trimmed = new string(wanted.Where(c => c is not ('/' or ':' or '\\') && !char.IsControl(c)).ToArray()).Trim();
            // An empty name, "." or ".." would not make a usable group name, so it becomes
            // "Folder".
            if (trimmed.Length == 0 || trimmed == "." || trimmed == "..") trimmed = "Folder";
            var unique = trimmed;
            // Names are compared ignoring case, so "Photos", "photos" and "Photos" become
            // "Photos", "photos (2)" and "Photos (3)".
            for (var number = 2; shares.Any(s => s.name.Equals(unique, StringComparison.OrdinalIgnoreCase)); number++)
                unique = $"{trimmed} ({number})";
            shares.Add((unique, path));
        }
    }

    /// <summary>What the choice amounts to, for questions and log lines.</summary>
    public string Describe() =>
        (AllDisks ? "every disk of this computer" : string.Join(", ", Folders)) + " (" + (Writable ? "can be changed" : "read-only") + ")";
}

/// <summary>
/// The drives.json that keeps, per user ID, the drive choice and whether the share
/// has been switched on.
/// </summary>
internal static class DriveStore
{
    private const string FileName = "drives.json";

    /// <summary>The section of the given ID; defaults - with active == false - when never saved.</summary>
    public static (DriveChoice choice, bool active) Load(uint id)
    {
        try
        {
            var section = (UserFiles.Read(FileName) as JsonObject)?[id.ToString()];
            if (section is null) return (DriveChoice.Default, false);
            // Entries that are not strings are dropped, and a missing "folders" list reads as
            // empty.
            var folders = (section["folders"] as JsonArray)?.OfType<JsonValue>()
                          .Select(f => f.TryGetValue(out string? s) ? s : null).OfType<string>().ToList()
                          ?? new List<string>();
            return (new DriveChoice((bool?)section["all_disks"] ?? false, folders, (bool?)section["writable"] ?? false),
                (bool?)section["active"] ?? false);
        }
        catch
        {
            return (DriveChoice.Default, false);
        }
    }

    /// <summary>Writes this ID's section back, keeping every other one's.</summary>
    public static void Save(uint id, DriveChoice choice, bool active)
    {
        // Read, change, write: the sections of other IDs, keyed by the decimal ID, are carried
        // over unchanged.
        var root = UserFiles.Read(FileName) as JsonObject ?? new JsonObject();
        root[id.ToString()] = new JsonObject
        {
            ["active"] = active,
            ["all_disks"] = choice.AllDisks,
            ["folders"] = new JsonArray(choice.Folders.Select(f => (JsonNode?)JsonValue.Create(f)).ToArray()),
            ["writable"] = choice.Writable,
        };
        UserFiles.Write(FileName, root);
    }
}

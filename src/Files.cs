/*
 * Prepares service data for display. FileItem gives a browse entry its glyph, size text and time
 * text, and FileSizes turns byte counts into short units. TransferItem holds one transfer's
 * displayed state and rebuilds it from each JSON progress node, raising PropertyChanged with a
 * null name so bindings refresh every property.
 */
using System.Text.Json.Nodes;

namespace GalviTo;

/// <param name="Size">Bytes of a file, meaningless for a folder.</param>
/// <param name="Modified">Unix seconds of the last change; zero or less shows nothing.</param>
public sealed record FileItem(string Name, string Path, bool IsDir, long Size, long Modified)
{
    public string Glyph => IsDir ? "\uE8B7" : "\uE8A5";
    public string SizeText => IsDir ? "" : FileSizes.Describe(Size);
    public string ModifiedText => Modified > 0 ? Format.Time(Modified) : "";
}

public static class FileSizes
{
    /// <summary>
    /// Any value below 1024, including a negative one, is shown in bytes. Otherwise the value is
    /// divided by 1024 until it is below 1024 or reaches TB. For example, 1536 gives "1.5 KB", and
    /// 150000 gives 146.48, shown as "146 KB".
    /// </summary>
    public static string Describe(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }
        string[] units = ["KB", "MB", "GB", "TB"];
        var value = (double)bytes;
        var unit = -1;
        do
        {
            value /= 1024;
            unit++;
        }
        while (value >= 1024 && unit < units.Length - 1);
        // Values of 100 or more drop the decimal so the text stays short; smaller values keep one
        // decimal.
        return value >= 100 ? $"{value:0} {units[unit]}" : $"{value:0.0} {units[unit]}";
    }
}

/// <summary>
/// One transfer as the Transfers tab sees it, updated from the progress the service reports.
/// </summary>
public sealed class TransferItem : System.ComponentModel.INotifyPropertyChanged
{
    public TransferItem(int id, string name, bool upload)
    {
        Id = id;
        Upload = upload;
        Name = name;
        ProgressText = "";
        FilesText = "";
        State = "Queued";
        Details = "";
    }

    public int Id { get; }
    public bool Upload { get; }
    public string Name { get; private set; }
    public string Direction => Upload ? "Send" : "Receive";
    public double Percent { get; private set; }
    public string ProgressText { get; private set; }
    public string FilesText { get; private set; }
    public string State { get; private set; }
    public string Details { get; private set; }
    public bool Finished { get; private set; }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Shows the user's request at once; the service's state follows with a later update.
    /// </summary>
    public void MarkCancelling()
    {
        // A finished transfer keeps its final state rather than showing Cancelling.
        if (Finished)
        {
            return;
        }
        State = "Cancelling";
        // A null property name tells bindings that every property may have changed.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    }

    public void Update(JsonNode node)
    {
        var done = (long?)node["done"] ?? 0;
        var total = (long?)node["total"] ?? 0;
        var filesDone = (int?)node["files_done"] ?? 0;
        var filesTotal = (int?)node["files_total"] ?? 0;
        var state = (string?)node["state"] ?? "";
        // Recomputed on every update. An unknown state string leaves State as it was.
        Finished = state is "done" or "failed" or "cancelled";
        State = state switch
        {
            "running" => State == "Cancelling" ? "Cancelling" : "Running",
            "done" => "Done",
            "failed" => "Failed",
            "cancelled" => "Cancelled",
            _ => State
        };
        // For done 512 and total 2048 the result is 25. A total of 0 gives 0 unless the state is
        // done.
        Percent = state == "done" ? 100 : total > 0 ? Math.Clamp(done * 100.0 / total, 0, 100) : 0;
        ProgressText = total > 0
            ? $"{FileSizes.Describe(done)} of {FileSizes.Describe(total)}"
            : state == "done" ? "100%" : "";
        FilesText = filesTotal > 0 ? $"{filesDone}/{filesTotal}" : "";
        var error = (string?)node["error"];
        var name = (string?)node["name"];
        // An error always wins. Otherwise a reported name is shown only while the transfer is
        // unfinished and the name differs from the item's own.
        Details = error
            ?? (Finished || string.IsNullOrEmpty(name) || name == Name ? "" : name);
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
    }
}

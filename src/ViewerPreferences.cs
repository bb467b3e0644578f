using System.Text.Json.Nodes;

namespace GalviTo;

/// <summary>
/// The viewer settings remembered for the next session, kept in viewer.json.
/// </summary>
/// <param name="Quality">"speed", "balanced" or "quality".</param>
/// <param name="MaxFps">30 or 60.</param>
public sealed record ViewerPreferences(string Quality, int MaxFps, bool Audio)
{
    private const string FileName = "viewer.json";

    /// <summary>"balanced", 30 and no audio for whatever was never saved.</summary>
    public static ViewerPreferences Load()
    {
        var node = UserFiles.Read(FileName) as JsonObject;
        try
        {
            return new ViewerPreferences(
                (string?)node?["quality"] ?? "balanced",
                (int?)node?["max_fps"] ?? 30,
                (bool?)node?["audio"] ?? false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            return new ViewerPreferences("balanced", 30, false);
        }
    }

    public void Save() => UserFiles.Write(FileName, new JsonObject
    {
        ["quality"] = Quality,
        ["max_fps"] = MaxFps,
        ["audio"] = Audio,
    });
}

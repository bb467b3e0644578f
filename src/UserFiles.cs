using System.IO;
using System.Text.Json.Nodes;

namespace GalviTo;

/// <summary>
/// The files that belong to this Windows user, in the galviTo folder under the local application
/// data.
/// </summary>
internal static class UserFiles
{
    /// <summary>Where the files are kept; tests point it at a temporary folder.</summary>
    internal static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "galviTo");

    /// <summary>Null when the file is missing or cannot be read or parsed.</summary>
    public static JsonNode? Read(string fileName)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, fileName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public static void Write(string fileName, JsonNode node)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, fileName), node.ToJsonString(Format.Json));
    }
}

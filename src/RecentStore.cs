using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace GalviTo;

/// <param name="ProtectedPassword">The saved password, protected for this Windows user, as base64.</param>
public sealed record RecentEntry(uint Id, string Name, string? ProtectedPassword);

/// <summary>
/// The computers this user connected to, newest first, kept in recent.json.
/// </summary>
public static class RecentStore
{
    private const string FileName = "recent.json";

    /// <summary>Raised after each change.</summary>
    public static event Action? Changed;

    /// <summary>Newest first; empty when nothing was saved or the file cannot be understood.</summary>
    public static List<RecentEntry> Load()
    {
        try
        {
            return (UserFiles.Read(FileName) as JsonArray)?
                .Where(e => e?["id"] is not null)
                .Select(e => new RecentEntry((uint)e!["id"]!, (string?)e["name"] ?? "", (string?)e["password"]))
                .ToList()
                ?? new List<RecentEntry>();
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            return new List<RecentEntry>();
        }
    }

    /// <summary>
    /// Puts the point first under its current name. Without a password the one saved before is
    /// kept.
    /// </summary>
    public static void Record(uint id, string name, string? password)
    {
        var entries = Load();
        var kept = entries.FirstOrDefault(e => e.Id == id)?.ProtectedPassword;
        entries.RemoveAll(e => e.Id == id);
        entries.Insert(0, new RecentEntry(id, name, password is null ? kept : Protect(password)));
        Save(entries);
    }

    /// <summary>The saved password in plain text, or null when none is saved or it can no longer be unprotected.</summary>
    public static string? Password(uint id)
    {
        var saved = Load().FirstOrDefault(e => e.Id == id)?.ProtectedPassword;
        if (saved is null) return null;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(saved), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    public static void ForgetPassword(uint id) =>
        Save(Load().Select(e => e.Id == id ? e with { ProtectedPassword = null } : e).ToList());

    public static void Remove(uint id) => Save(Load().Where(e => e.Id != id).ToList());

    private static string Protect(string password) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    private static void Save(List<RecentEntry> entries)
    {
        UserFiles.Write(FileName, new JsonArray(entries.Select(e => (JsonNode?)new JsonObject
        {
            ["id"] = e.Id,
            ["name"] = e.Name,
            ["password"] = e.ProtectedPassword,
        }).ToArray()));
        Changed?.Invoke();
    }
}

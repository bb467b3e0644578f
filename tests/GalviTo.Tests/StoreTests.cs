/*
 * Tests the per-user JSON stores: the recent computers list with its saved passwords, viewer
 * preferences, and raw reads through UserFiles. Each test resets or writes the backing file before
 * acting, so it starts from a known file. Record, Remove and ForgetPassword all write through to
 * the file, which Load then reads back.
 */
using System.Text.Json.Nodes;

namespace GalviTo.Tests;

public class StoreTests
{
    [Fact]
    public void RecentComputersAreKeptNewestFirstUnderTheirCurrentName()
    {
        TempFiles.Forget("recent.json");
        var changes = 0;
        // Changed is static, so the handler is removed in finally to stop it counting events
        // raised in other tests.
        Action counted = () => changes++;
        RecentStore.Changed += counted;
        try
        {
            RecentStore.Record(111111111, "Desk", null);
            RecentStore.Record(222222222, "Laptop", null);
            // Recording an ID already in the list moves it to the front under the new name instead
            // of adding a second entry.
            RecentStore.Record(111111111, "Desk (renamed)", null);

            Assert.Equal(
                [new RecentEntry(111111111, "Desk (renamed)", null), new RecentEntry(222222222, "Laptop", null)],
                RecentStore.Load());

            RecentStore.Remove(111111111);
            Assert.Equal([222222222u], RecentStore.Load().Select(e => e.Id));
            // Three records and one remove give four Changed events.
            Assert.Equal(4, changes);
        }
        finally
        {
            RecentStore.Changed -= counted;
        }
    }

    [Fact]
    public void ASavedPasswordIsKeptUntilForgotten()
    {
        // A password protected earlier (on Windows) stands in the file.
        UserFiles.Write("recent.json", JsonNode.Parse("""[{"id":111111111,"name":"Desk","password":"AQID"}]""")!);

        // Recording without a password, as after a saved password was accepted, keeps it.
        RecentStore.Record(111111111, "Desk", null);
        Assert.Equal("AQID", RecentStore.Load().Single().ProtectedPassword);

        // After ForgetPassword, both the stored value and Password give null for that ID.
        RecentStore.ForgetPassword(111111111);
        Assert.Null(RecentStore.Load().Single().ProtectedPassword);
        Assert.Null(RecentStore.Password(111111111));
    }

    [Fact]
    public void AnUnreadableRecentListIsEmpty()
    {
        // An id that is not a number makes the list unreadable, so Load gives an empty list
        // instead of throwing.
        UserFiles.Write("recent.json", JsonNode.Parse("""[{"id":"nine"}]""")!);
        Assert.Empty(RecentStore.Load());
    }

    [Fact]
    public void ViewerPreferencesDefaultAndComeBackAsSaved()
    {
        TempFiles.Forget("viewer.json");
        // Without a file, the defaults are balanced, 30 and false.
        Assert.Equal(new ViewerPreferences("balanced", 30, false), ViewerPreferences.Load());

        new ViewerPreferences("quality", 60, true).Save();
        Assert.Equal(new ViewerPreferences("quality", 60, true), ViewerPreferences.Load());
    }

    [Fact]
    public void UserFilesReadNothingFromAMissingOrBrokenFile()
    {
        Assert.Null(UserFiles.Read("missing.json"));

        // Truncated JSON reads as null, the same as a missing file.
        File.WriteAllText(Path.Combine(UserFiles.Folder, "broken.json"), "{\"quality\": ");
        Assert.Null(UserFiles.Read("broken.json"));
    }
}

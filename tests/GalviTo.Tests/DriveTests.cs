/*
 * Tests how a DriveChoice turns into named shares, and how DriveStore keeps one choice per
 * computer ID in drives.json. Each test builds real folders under its own temporary directory, so
 * Shares can see which paths exist. The expected share list is an ordered set of (name, path)
 * pairs. The store tests reset or overwrite drives.json first, so they depend on that file's
 * content rather than on the order the tests run in.
 */
using System.Text.Json.Nodes;

namespace GalviTo.Tests;

public class DriveTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder and
    /// folder names never clash between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("galviTo.drive.").FullName;

    /// <summary>
    /// Creates the folder and any missing parents under the test root, and returns the full path
    /// that Shares is expected to hand back unchanged.
    /// </summary>
    private string Folder(string relative) => Directory.CreateDirectory(Path.Combine(_root, relative)).FullName;

    [Fact]
    public void ChosenFoldersAreSharedUnderTheirNames()
    {
        var photos = Folder("Photos");
        var work = Folder("Work");
        // With AllDisks off, only the listed folders are shared, each under its last path part.
        var choice = new DriveChoice(false, [photos, work], true);

        Assert.Equal([("Photos", photos), ("Work", work)], choice.Shares());
    }

    [Fact]
    public void AlikeNamesAreNumberedIgnoringCase()
    {
        var a = Folder("a/Photos");
        var b = Folder("b/photos");
        var c = Folder("c/Photos/");

        // The trailing separator on c must not change its name. Names clash ignoring case, so the
        // second and third keep their own spelling and get (2) and (3).
        var names = new DriveChoice(false, [a, b, c + Path.DirectorySeparatorChar], false).Shares().Select(s => s.name);

        Assert.Equal(["Photos", "photos (2)", "Photos (3)"], names);
    }

    [Fact]
    public void MissingFoldersAreSkipped()
    {
        var here = Folder("here");
        // The path under gone is never created, so it drops out instead of taking a name or a
        // number.
        var shares = new DriveChoice(false, [Path.Combine(_root, "gone"), here], false).Shares();

        Assert.Equal([("here", here)], shares);
    }

    [Fact]
    public void ARootWithoutANameBecomesFolder()
    {
        var root = Path.GetPathRoot(_root)!;
        // A drive root has no last path part, so it is named Folder. Listing it twice shows that
        // this fallback name is numbered like any other.
        var shares = new DriveChoice(false, [root, root], false).Shares();

        Assert.Equal(["Folder", "Folder (2)"], shares.Select(s => s.name));
        Assert.All(shares, s => Assert.Equal(root, s.path));
    }

    [Fact]
    public void AllDisksIgnoresTheChosenFolders()
    {
        var folder = Folder("chosen");
        // With AllDisks on, the listed folder is left out. The rest of the list depends on the
        // machine, so only that absence and the uniqueness of names ignoring case are checked.
        var shares = new DriveChoice(true, [folder], false).Shares();

        Assert.DoesNotContain(shares, s => s.path == folder);
        Assert.Equal(shares.Count, shares.Select(s => s.name).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Fact]
    public void DriveStoreKeepsEachComputersChoice()
    {
        TempFiles.Forget("drives.json");
        // With no saved entry, a computer reads as the default choice and not active.
        Assert.Equal((DriveChoice.Default, false), DriveStore.Load(111111111));

        DriveStore.Save(111111111, new DriveChoice(true, [], true), true);
        DriveStore.Save(222222222, new DriveChoice(false, ["/data"], false), false);
        // Saving again under the same ID replaces its earlier entry, and the other ID's entry is
        // kept.
        DriveStore.Save(222222222, new DriveChoice(false, ["/data", "/more"], true), true);

        var (first, firstActive) = DriveStore.Load(111111111);
        Assert.True(first.AllDisks && first.Writable && firstActive);
        var (second, secondActive) = DriveStore.Load(222222222);
        Assert.Equal(["/data", "/more"], second.Folders);
        Assert.True(second.Writable && secondActive);
    }

    [Fact]
    public void ABrokenDriveSectionReadsAsTheDefault()
    {
        // A string where all_disks expects a bool throws away that computer's whole section. In
        // folders, only the items that are not strings are skipped.
        UserFiles.Write("drives.json", JsonNode.Parse("""{"333333333":{"all_disks":"yes"},"444444444":{"active":true,"writable":true,"folders":[null,5,"/x"]}}""")!);

        Assert.Equal((DriveChoice.Default, false), DriveStore.Load(333333333));
        var (choice, active) = DriveStore.Load(444444444);
        Assert.Equal(["/x"], choice.Folders);
        Assert.True(choice.Writable && active);
    }
}

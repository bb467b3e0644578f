using System.Runtime.CompilerServices;

namespace GalviTo.Tests;

/// <summary>Points the user's files at a temporary folder before any test runs.</summary>
internal static class TempFiles
{
    [ModuleInitializer]
    internal static void Start() =>
        UserFiles.Folder = Directory.CreateTempSubdirectory("galviTo.Tests.").FullName;

    /// <summary>Removes one file so that the test starts from nothing saved.</summary>
    internal static void Forget(string fileName) => File.Delete(Path.Combine(UserFiles.Folder, fileName));
}

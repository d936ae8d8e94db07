using ixvaZo.LinkSync.Controllers;
using ixvaZo.LinkSync.Models;

namespace LinkSync.Tests;

public class SmbHelperTests
{
    [Fact]
    public async Task Share_stand_in_is_seen_only_where_its_folder_exists()
    {
        // Off Windows this is an ordinary folder in the working directory, as in FileSyncTests.
        Directory.CreateDirectory(@"\\127.0.0.1\C$");

        Assert.True(await SmbHelper.CanAccessDollarShareAsync("127.0.0.1"));
        Assert.True(SmbHelper.SmbPathExists(@"\\127.0.0.1\C$"));
        Assert.False(await SmbHelper.CanAccessDollarShareAsync("127.0.0.9"));
        Assert.False(SmbHelper.SmbPathExists(@"\\127.0.0.9\C$"));
    }

    [Fact]
    public void BuildSmbPath_joins_host_drive_share_and_relative_path()
    {
        // The leading '/' is dropped and '/' becomes '\'.
        Assert.Equal(@"\\pc1\D$\data\x", SmbHelper.BuildSmbPath("pc1", "D", "/data/x"));
        Assert.Throws<ArgumentException>(() => SmbHelper.BuildSmbPath("pc1", " ", "x"));
    }

    [Fact]
    public async Task CopyFileToSmbAsync_copies_the_file_with_its_times()
    {
        var local = Path.Combine(TestApp.NewFolder("local"), "a.txt");
        File.WriteAllText(local, "content");
        // A fixed write time lets the copy's timestamp be compared exactly.
        File.SetLastWriteTime(local, new DateTime(2020, 5, 6, 7, 8, 9));
        var folder = $"linksync-{Guid.NewGuid():N}";

        // "C:/..." maps to the C$ share; the missing folder x is created.
        Assert.True(await SmbHelper.CopyFileToSmbAsync(local, "127.0.0.1", $"C:/{folder}/x/a.txt", new SyncProgress(), CancellationToken.None));

        var copy = Path.Combine($@"\\127.0.0.1\C$\{folder}", "x", "a.txt");
        Assert.Equal("content", File.ReadAllText(copy));
        Assert.Equal(File.GetLastWriteTime(local), File.GetLastWriteTime(copy));

        // A copy that is cancelled leaves the earlier copy as it was.
        File.WriteAllText(local, "new content");
        // An already-cancelled token must throw before the existing copy is replaced.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            SmbHelper.CopyFileToSmbAsync(local, "127.0.0.1", $"C:/{folder}/x/a.txt", new SyncProgress(), new CancellationToken(true)));
        Assert.Equal("content", File.ReadAllText(copy));
        // Exactly one file: nothing else is left beside the copy.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(copy)!));
        Directory.Delete($@"\\127.0.0.1\C$\{folder}", true);
    }

    [Fact]
    public async Task CopyFileToSmbAsync_answers_false_for_a_missing_local_file()
    {
        // A missing source gives false rather than an exception.
        Assert.False(await SmbHelper.CopyFileToSmbAsync(Path.Combine(TestApp.NewFolder("local"), "none.txt"), "127.0.0.1", "C:/x/none.txt", new SyncProgress(), CancellationToken.None));
    }
}

public class FileListScannerTests
{
    [Fact]
    public async Task ScanAsync_catalogs_each_source_folder_and_skips_a_missing_one()
    {
        var first = TestApp.NewFolder("first");
        Directory.CreateDirectory(Path.Combine(first, "sub"));
        File.WriteAllText(Path.Combine(first, "1.txt"), "123");
        File.WriteAllText(Path.Combine(first, "sub", "2.txt"), "12345");
        var second = TestApp.NewFolder("second");
        File.WriteAllText(Path.Combine(second, "3.txt"), "1234567");
        // A subfolder that this process may not read, even as root in a container.
        File.CreateSymbolicLink(Path.Combine(second, "unreadable"), "/proc/1/map_files");
        // Shared global settings, so this overwrites whatever other tests set.
        GlobalSettingsController.GetSettings().SourceDirs =
            [new() { LocalPath = first }, new() { LocalPath = Path.Combine(first, "missing") }, new() { LocalPath = second }];

        var catalog = await new ixvaZo.LinkSync.Controllers.FileListScanner().ScanAsync();

        Assert.Equal(Environment.MachineName, catalog.MachineCode);
        // Sorted by size because scan order is not fixed; FilePath is relative to each source
        // folder.
        Assert.Equal(
            [("1.txt", "1.txt", 3L), ("sub/2.txt", "2.txt", 5L), ("3.txt", "3.txt", 7L)],
            catalog.Files.Select(f => (f.FilePath, f.FileName, f.FileSize)).OrderBy(f => f.FileSize));
        Assert.All(catalog.Files, f => Assert.Equal(Environment.MachineName, f.MachineCode));
        // The unreadable link is neither listed nor fatal; only "sub" counts as a folder.
        var folder = Assert.Single(catalog.Folders);
        Assert.Equal(("sub", "sub", 1, 5L), (folder.FolderPath, folder.FolderName, folder.FilesCount, folder.TotalSize));
    }
}

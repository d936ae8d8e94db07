using Avalonia.Headless.XUnit;
using ixvaZo.LinkSync.Models;
using ixvaZo.LinkSync.ViewModels;

namespace LinkSync.Tests;

public class FileSyncTests
{
    [AvaloniaFact]
    public async Task Migration_copies_home_and_disk_to_the_target_shares_and_a_rerun_copies_nothing()
    {
        var home = TestApp.NewFolder("home");
        Directory.CreateDirectory(Path.Combine(home, "docs"));
        File.WriteAllText(Path.Combine(home, "a.txt"), "aaa");
        File.WriteAllText(Path.Combine(home, "docs", "b.txt"), "bbbbb");
        var disk = TestApp.NewFolder("disk");
        File.WriteAllText(Path.Combine(disk, "c.txt"), "cc");
        // A fresh GUID in the folder name keeps this run apart from leftovers of earlier runs.
        var target = $"数据共享({Guid.NewGuid():N})";

        var main = await SourcePc.NewMainAsync();
        TestApp.UseHome(home);
        main._tcpClientService.ConnectionInfo.TargetIp = "127.0.0.1";
        main.SyncDiskOptions = [new ServerDiskInfo { DriveName = disk, TargetPath = @"D:\" + target }];
        main.SwitchMenu("sync");
        var page = (FileSyncViewModel)main.CurrentView;

        await page.StartMigrationCommand.ExecuteAsync(null);

        // Off Windows, "\\127.0.0.1\C$\..." is a folder name in the working directory.
        var homeShare = @"\\127.0.0.1\C$" + home.Replace('/', '\\');
        var diskShare = @"\\127.0.0.1\D$\" + target;
        Assert.Equal("aaa", File.ReadAllText(Path.Combine(homeShare, "a.txt")));
        Assert.Equal("bbbbb", File.ReadAllText(Path.Combine(homeShare, "docs", "b.txt")));
        Assert.Equal("cc", File.ReadAllText(Path.Combine(diskShare, "c.txt")));
        var status = page.Status;
        // Three files of 3, 5 and 2 bytes give 3 files and 10 bytes, both scanned and sent.
        Assert.Equal((3, 10L, 3, 10L), (status.ScannedFileCount, status.ScannedTotalSize, status.SentFileCount, status.SentTotalSize));
        Assert.Equal("迁移完成", status.CurrentOperation);
        Assert.True(page.CanStartMigration);

        // The second run finds nothing new, so it sends no files yet still reports completion.
        await page.StartMigrationCommand.ExecuteAsync(null);
        Assert.Equal((0, "迁移完成"), (page.Status.SentFileCount, page.Status.CurrentOperation));

        Directory.Delete(homeShare, true);
        Directory.Delete(diskShare, true);
    }

    [AvaloniaFact]
    public async Task Migration_says_when_it_was_cancelled_or_why_it_failed()
    {
        var main = await SourcePc.NewMainAsync();
        TestApp.UseHome(TestApp.NewFolder("home"));
        main.SwitchMenu("sync");
        var page = (FileSyncViewModel)main.CurrentView;

        // Not connected: there is no target address to build the share paths from.
        await page.StartMigrationCommand.ExecuteAsync(null);
        // Without a TargetIp the run fails before copying anything, and the page becomes usable
        // again.
        Assert.StartsWith("迁移失败：目标地址不能为空", page.Status.CurrentOperation);
        Assert.False(page.IsMigrationActive);

        main._tcpClientService.ConnectionInfo.TargetIp = "127.0.0.1";
        // Deliberately not awaited, so the test can see the run active and cancel it while it is
        // still in progress.
        var running = page.StartMigrationCommand.ExecuteAsync(null);
        Assert.True(page.IsMigrationActive);
        Assert.False(page.CanStartMigration);
        page.CancelMigrationCommand.Execute(null);
        await running;
        Assert.Equal("迁移已取消", page.Status.CurrentOperation);
        Assert.True(page.CanStartMigration);
    }
}

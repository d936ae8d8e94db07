/*
 * Headless tests of the client and server over loopback. They cover the home-directory query,
 * sending a file with and without overwrite, syncing a folder tree, skipping files the target
 * already has, caller cancellation, and reconnecting after the target resets the connection. The
 * last test uses its own listener on a free port to read the raw messages.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using ixvaZo.LinkSync.Models;
using ixvaZo.LinkSync.Services;
using ixvaZo.LinkSync.ViewModels;

namespace LinkSync.Tests;

public class TcpServerTests
{
    /// <summary>
    /// Starts the target server, puts the given home in effect, then connects a fresh client on
    /// 8888.
    /// </summary>
    private static async Task<TcpClientService> ConnectSourceAsync(string home)
    {
        await TargetPc.StartAsync();
        TestApp.UseHome(home);
        var client = new TcpClientService();
        await client.ConnectAsync("127.0.0.1", 8888);
        return client;
    }

    // The server answers in order, so a query's answer means every file sent before it is stored.
    private static Task<ServerQueryResponse> QueryAsync(TcpClientService client) =>
        client.QueryServerInfoAsync(ServerQueryType.HomeDirectory, CancellationToken.None);

    [AvaloniaFact]
    public async Task Home_directory_query_answers_with_the_server_folder_and_disks()
    {
        using var client = await ConnectSourceAsync(TestApp.NewFolder("source-home"));

        var reply = await QueryAsync(client);

        Assert.True(reply.IsSuccess);
        Assert.Equal(TargetPc.Home, reply.HomeDirectoryPath);
        Assert.True(reply.HomeDeviceDiskFreeSize > 0);
        // The target's home drive must appear among the fixed drives, with a total size at least
        // its free space and a file-system name.
        Assert.Contains(reply.DiskInfos, d => d.DriveName == Path.GetPathRoot(TargetPc.Home) && d.TotalSize >= d.FreeSize && d.FileSystem != "");
        // The target PC's window moves to the sync page once a source PC is connected.
        await TestApp.WaitUntil(() => TargetPc.Main.CurrentView is FileSyncViewModel);
    }

    [AvaloniaFact]
    public async Task SendFileAsync_stores_the_file_and_a_resend_without_overwrite_keeps_it()
    {
        var home = TestApp.NewFolder("source-home");
        var local = Path.Combine(home, "a.txt");
        File.WriteAllText(local, "first");
        // A GUID subfolder keeps each run's file apart under the target's home.
        var remote = Path.Combine($"send-{Guid.NewGuid():N}", "a.txt");
        using var client = await ConnectSourceAsync(home);

        await client.SendFileAsync(local, remote, CancellationToken.None);
        await QueryAsync(client);
        Assert.Equal("first", File.ReadAllText(Path.Combine(TargetPc.Home, remote)));

        // The longer new content makes an unwanted overwrite show up in the comparison.
        File.WriteAllText(local, "second, longer");
        client.CurrentSyncConfig.OverwriteExisting = false;
        await client.SendFileAsync(local, remote, CancellationToken.None);
        Assert.True((await QueryAsync(client)).IsSuccess);
        Assert.Equal("first", File.ReadAllText(Path.Combine(TargetPc.Home, remote)));
    }

    [AvaloniaFact]
    public async Task StartSyncAsync_with_a_folder_stores_its_files_under_the_same_relative_path()
    {
        var home = TestApp.NewFolder("source-home");
        var folder = Path.Combine(home, $"docs-{Guid.NewGuid():N}");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
        // Random binary content checks that the bytes arrive unchanged, not just that text
        // survives.
        var content = new byte[10_000];
        Random.Shared.NextBytes(content);
        File.WriteAllBytes(Path.Combine(folder, "sub", "b.bin"), content);
        using var client = await ConnectSourceAsync(home);

        await client.StartSyncAsync([new SyncItem { Path = folder, IsDirectory = true }], CancellationToken.None);
        await QueryAsync(client);

        // The folder is stored under the target's home by its own name, keeping the sub/b.bin
        // layout.
        var stored = Path.Combine(TargetPc.Home, Path.GetFileName(folder));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(stored, "a.txt")));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(stored, "sub", "b.bin")));
        Assert.Equal(ConnectionStatus.Connected, client.ConnectionInfo.Status);

        // Without overwrite, a second run asks the target first and sends nothing it already has.
        File.WriteAllText(Path.Combine(folder, "a.txt"), "changed");
        client.CurrentSyncConfig.OverwriteExisting = false;
        var operations = new List<string>();
        // Collecting each operation text shows that both files were skipped, in order, and nothing
        // was sent.
        client.SyncProgressUpdated += p => operations.Add(p.CurrentOperation);
        await client.StartSyncAsync([new SyncItem { Path = folder, IsDirectory = true }], CancellationToken.None);
        Assert.True((await QueryAsync(client)).IsSuccess);
        Assert.Equal(["跳过：" + Path.Combine(folder, "a.txt"), "跳过：" + Path.Combine(folder, "sub", "b.bin")], operations);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(stored, "a.txt")));
    }

    [AvaloniaFact]
    public async Task StartSyncAsync_cancelled_by_the_caller_leaves_the_connection_usable()
    {
        using var client = await ConnectSourceAsync(TestApp.NewFolder("source-home"));

        // An already-cancelled token stops the sync at once; the connection must stay Connected
        // and keep answering queries.
        await client.StartSyncAsync([new SyncItem { Path = TestApp.NewFolder("docs"), IsDirectory = true }], new CancellationToken(true));

        Assert.Equal(ConnectionStatus.Connected, client.ConnectionInfo.Status);
        Assert.True((await QueryAsync(client)).IsSuccess);
    }

    [AvaloniaFact]
    public async Task SendFileAsync_reconnects_after_the_connection_drops_and_sends_the_file_again()
    {
        var local = Path.Combine(TestApp.NewFolder("source-home"), "a.txt");
        File.WriteAllText(local, "content");
        // A target that resets the first connection and keeps the next one.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClientService();
        await client.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using (var dropped = await listener.AcceptTcpClientAsync())
        {
            // Lingering with a zero timeout makes disposal send a reset instead of a normal close,
            // so the client's next use of the socket fails.
            dropped.LingerState = new LingerOption(true, 0);
        }
        // Gives the reset time to reach the client before it sends.
        await Task.Delay(200);

        var sending = client.SendFileAsync(local, "a.txt", CancellationToken.None);
        var accepting = listener.AcceptTcpClientAsync();
        // The first retry waits 30 seconds before it reconnects.
        Assert.Same(accepting, await Task.WhenAny(sending, accepting));
        using var kept = await accepting;
        var stream = kept.GetStream();
        var length = new byte[4];
        // Reads one frame by hand: the 4-byte length, the metadata JSON, then the 7 content bytes.
        await stream.ReadExactlyAsync(length);
        var metadata = new byte[BitConverter.ToInt32(length)];
        await stream.ReadExactlyAsync(metadata);
        var content = new byte[7];
        await stream.ReadExactlyAsync(content);
        await sending;
        listener.Stop();

        // The metadata carries the relative path and a FileSize of 7, matching the raw bytes that
        // followed it.
        Assert.Contains("\"RelativePath\":\"a.txt\",\"FileSize\":7", Encoding.UTF8.GetString(metadata));
        Assert.Equal("content", Encoding.UTF8.GetString(content));
    }
}

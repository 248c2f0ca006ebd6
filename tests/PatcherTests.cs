/*
 * Exercises Patcher against the shared test server. It covers an install from nothing, an update
 * that reuses local blocks, a block missing on the server, and an empty manifest. It also checks
 * that HttpFileAccess sends its authorization header. Builds are published with eight-byte blocks,
 * so the test strings are split into eight-character pieces.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Autoupdater.Models;
using PatcherLib.ZSync;
using PatcherLib.ZSync.ConsoleReporter;

namespace Tests;

[Collection("server")]
public class PatcherTests(UpdateServer server)
{
    /// <summary>
    /// Reads the Linux manifest that Publish wrote for the app.
    /// </summary>
    private static async Task<AppManifest> FetchManifestAsync(string app) =>
        JsonSerializer.Deserialize(await new HttpFileAccess().FetchStringAsync($"{app}/Linux/manifest.json", default),
            UpdaterJsonSerializerContext.Default.AppManifest)!;

    private static Patcher NewPatcher() => new(new BlockStoreClient(new HttpFileAccess()));

    [Fact]
    public async Task PatchesAMissingFolderToThePublishedBuildAndReportsEveryFileFinished()
    {
        // "empty" has no blocks; it must still be created.
        string build = UpdateServer.Build(("readme.txt", "patched from nothing"), ("data/levels/one.dat", "level one, in a subfolder, level one"), ("empty", ""));
        server.Publish(build, "FromNothing", "1");
        string target = Path.Combine(UpdateServer.NewFolder(), "FromNothing");
        var snapshots = new List<ProgressSnapshot>();
        Patcher patcher = NewPatcher();
        patcher.OnProgressSnapshot = snapshots.Add;

        await patcher.PatchAsync(target, await FetchManifestAsync("FromNothing"), default);

        UpdateServer.AssertHoldsBuild(build, target);
        Assert.Equal(3, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
        // The last snapshot shows all three files finished at full progress.
        Assert.Equal(new ProgressSnapshot(3, 3, 1f), snapshots[^1]);
    }

    [Fact]
    public async Task PatchesAnOlderCopyReusingItsBlocksAndLeavesOtherFilesAlone()
    {
        string local = UpdateServer.Build(("game.bin", "AAAAAAAABBBBBBBBCCCCCCCC"), ("same.txt", "unchanged"), ("saves/slot1", "kept"));
        server.Publish(local, "Reuse", "1");
        // The new game.bin starts with the old C and A blocks, so only "new tail" has to be
        // downloaded.
        string newer = UpdateServer.Build(("game.bin", "CCCCCCCCAAAAAAAAnew tail"), ("same.txt", "unchanged"));
        server.Publish(newer, "Reuse", "2");
        // The server no longer holds the blocks that the local copy has.
        foreach (string block in new[] { "AAAAAAAA", "BBBBBBBB", "CCCCCCCC", "unchange" })
            File.Delete(Path.Combine(server.Root, "blocks", BlockHasher.CalculateHash(Encoding.ASCII.GetBytes(block)) + ".block"));
        DateTime written = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(local, "same.txt"), written);

        await NewPatcher().PatchAsync(local, await FetchManifestAsync("Reuse"), default);

        UpdateServer.AssertHoldsBuild(newer, local);
        // same.txt already matches its hashes, so it is never rewritten.
        Assert.Equal(written, File.GetLastWriteTimeUtc(Path.Combine(local, "same.txt")));
        // saves/slot1 isn't in the manifest and stays.
        Assert.Equal("kept", File.ReadAllText(Path.Combine(local, "saves", "slot1")));
    }

    [Fact]
    public async Task FailsOnABlockMissingOnTheServerAndEndsOnAnEmptyManifest()
    {
        string build = UpdateServer.Build(("lost.bin", "this block is lost"));
        server.Publish(build, "Lost", "1");
        AppManifest manifest = await FetchManifestAsync("Lost");
        // "this block is lost" splits into blocks of 8, 8 and 2 bytes; the middle one is deleted.
        File.Delete(Path.Combine(server.Root, "blocks", manifest.Files[0].BlockHashes[1] + ".block"));
        Patcher patcher = NewPatcher();
        patcher.OnProgressSnapshot = _ => { };
        string target = UpdateServer.NewFolder();

        // The timeout turns a hang into a failure: the display has to end after a failed patch.
        await Assert.ThrowsAsync<HttpRequestException>(() => patcher.PatchAsync(target, manifest, default).WaitAsync(TimeSpan.FromSeconds(30)));
        // An empty manifest must return rather than wait for a file to finish.
        await patcher.PatchAsync(target, new AppManifest(), default).WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task SendsItsAuthorizationHeaderWithEveryFetch()
    {
        // Binding to port 0 lets the system pick a free port, which is freed again for
        // HttpListener.
        var portProbe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        portProbe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)portProbe.LocalEndpoint).Port}/";
        portProbe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                // Any other header value, or none, gets 401.
                context.Response.StatusCode = context.Request.Headers["Authorization"] == "Bearer key" ? 200 : 401;
                context.Response.OutputStream.Write("protected"u8);
                context.Response.Close();
            }
        });
        var access = new HttpFileAccess("Bearer key");

        Assert.Equal("protected"u8.ToArray(), await access.FetchFileAsync(url + "blocks/x.block", default));
        Assert.Equal("protected", await access.FetchStringAsync(url + "manifest.json", default));
        // Without the key the server answers 401, which must surface as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpFileAccess().FetchFileAsync(url + "blocks/x.block", default));
    }
}

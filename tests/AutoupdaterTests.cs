/*
 * Runs AutoupdaterService and Replacer against the shared test server. Each test publishes builds
 * with UpdateServer and works in fresh temp folders. The tests check the returned results, the
 * files on disk and the events in the order they were reported.
 */
using System.Text.Json;
using Autoupdater;
using Autoupdater.Models;

namespace Tests;

[Collection("server")]
public class AutoupdaterTests(UpdateServer server)
{
    /// <summary>Keeps every event in the order reported.</summary>
    private sealed class Events : List<AutoupdaterEvent>, IProgress<AutoupdaterEvent>
    {
        public void Report(AutoupdaterEvent value) => Add(value);
    }

    [Fact]
    public async Task ListsInstalledAppsWithUpdatesPlatformsAndImages()
    {
        // Listed is published at version 2 for Linux and Win64, while the local manifest below
        // says 1, so an update is expected.
        server.Publish(UpdateServer.Build(("listed.txt", "listed")), "Listed", "2");
        server.Publish(UpdateServer.Build(("listed.txt", "listed")), "Listed", "2", Platform.Win64);
        // Bytes 1, 2, 3 encode in Base64 to "AQID", as asserted below.
        File.WriteAllBytes(Path.Combine(server.Root, "Listed", "cover.png"), [1, 2, 3]);
        server.Publish(UpdateServer.Build(("elsewhere.txt", "elsewhere")), "NotInstalled", "1");
        // A folder holding only the app's manifest is enough to count as installed.
        string installed = UpdateServer.Build(("Listed/manifest.json", """{"version":"1"}"""));

        List<GameInfo> games = await new AutoupdaterService().ListAsync(Platform.Linux, new DirectoryInfo(installed), default);

        GameInfo listed = games.Single(game => game.Name == "Listed");
        Assert.True(listed.Installed);
        Assert.True(listed.UpdateAvailable);
        Assert.Equal(["Linux", "Win64"], listed.Platforms.Order());
        Assert.Equal("data:image/png;base64,AQID", listed.Image);
        GameInfo notInstalled = games.Single(game => game.Name == "NotInstalled");
        Assert.False(notInstalled.Installed);
        Assert.Equal("", notInstalled.Image);
        // Publishing creates the blocks folder at the server root, and the listing must skip it.
        Assert.DoesNotContain(games, game => game.Name == "blocks");
    }

    [Fact]
    public async Task UpdateInstallsThePublishedBuildAndSavesItsManifest()
    {
        string build = UpdateServer.Build(("Updated.exe", "#!/bin/sh"), ("content/pack.dat", "a pack of content"));
        server.Publish(build, "Updated", "3");
        var directory = new DirectoryInfo(UpdateServer.NewFolder());
        var events = new Events();

        UpdateResult result = await new AutoupdaterService().UpdateAsync("Updated", Platform.Linux, directory, events, default);

        Assert.Equal(new UpdateResult("Updated", true, ""), result);
        UpdateServer.AssertHoldsBuild(build, Path.Combine(directory.FullName, "Updated"));
        // Two files are published, so the final snapshot reports both finished at progress 1.
        Assert.Equal(new UpdateProgressPayload(1f, 2, 2), events.Last(evt => evt.Event == "progress").Payload);
        Assert.Equal("finished", ((OperationStatusPayload)events[^1].Payload).Status);
        string saved = File.ReadAllText(Path.Combine(directory.FullName, "Updated", "manifest.json"));
        Assert.Equal("3", JsonSerializer.Deserialize(saved, UpdaterJsonSerializerContext.Default.AppManifest)!.Version);
        // After the update, the saved version "3" equals the server's, so no update is flagged.
        GameInfo listed = (await new AutoupdaterService().ListAsync(Platform.Linux, directory, default)).Single(game => game.Name == "Updated");
        Assert.False(listed.UpdateAvailable);
    }

    [Fact]
    public async Task UpdateOfAnAppTheServerLacksFailsWithItsMessage()
    {
        var events = new Events();

        // No manifest exists for Unknown, so the fetch fails with an HTTP 404 that ends up in the
        // message.
        UpdateResult result = await new AutoupdaterService().UpdateAsync("Unknown", Platform.Linux, new DirectoryInfo(UpdateServer.NewFolder()), events, default);

        Assert.False(result.Success);
        Assert.Contains("404", result.ErrorMessage);
        Assert.Contains(events, evt => evt.Event == "log");
    }

    [Fact]
    public async Task UninstallDeletesTheAppFolderAndSucceedsWhenNothingIsInstalled()
    {
        string directory = UpdateServer.Build(("Gone/data/file.txt", "to be deleted"));
        var service = new AutoupdaterService();

        UninstallResult installed = await service.UninstallAsync("Gone", new DirectoryInfo(directory), new Events(), default);
        // The second call finds no folder and still succeeds, reporting it was not installed.
        UninstallResult notInstalled = await service.UninstallAsync("Gone", new DirectoryInfo(directory), new Events(), default);

        Assert.Equal(new UninstallResult("Gone", true, true, ""), installed);
        Assert.False(Directory.Exists(Path.Combine(directory, "Gone")));
        Assert.Equal(new UninstallResult("Gone", false, true, ""), notInstalled);
    }

    [Fact]
    public async Task ReplacerPutsANewerExecutableInPlaceAndStartsIt()
    {
        string directory = UpdateServer.Build(("Launcher.exe", "#!/bin/sh\necho old\n"));
        string path = Path.Combine(directory, "Launcher.exe");
        // Mode rwxr-xr-x; the replaced file must receive the same mode to be runnable.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        // The new script writes its arguments to "started" in its working directory, which shows
        // it ran with the forwarded args.
        File.WriteAllText(Path.Combine(server.Root, "Launcher.exe"), "#!/bin/sh\necho \"$@\" > started\n");

        Assert.True(await Replacer.UpdateExecutable(directory, "Launcher.exe", ["--from", "old"], default));

        string mark = Path.Combine(directory, "started");
        // Waits up to ten seconds, in 100 ms steps, for the started process.
        for (int i = 0; i < 100 && !File.Exists(mark); i++)
            await Task.Delay(100);
        Assert.Equal("--from old\n", File.ReadAllText(mark));
        Assert.Equal(File.ReadAllText(Path.Combine(server.Root, "Launcher.exe")), File.ReadAllText(path));
        Assert.True(File.Exists(path + ".old"));
        // The bytes now equal the server's, so nothing is replaced. The leftover .old is still
        // deleted at the start of the call.
        Assert.False(await Replacer.UpdateExecutable(directory, "Launcher.exe", [], default));
        Assert.False(File.Exists(path + ".old"));
        // An executable the server doesn't hold yields false.
        Assert.False(await Replacer.UpdateExecutable(directory, "NotOnTheServer.exe", [], default));
    }
}

/*
 * Reads the server's JSON folder listings through one HttpFileAccess that every call shares.
 * ListAsync walks the root listing and then each app folder to build a GameInfo per app.
 * UpdateAsync fetches the platform manifest and lets a Patcher bring the app folder to it. Only
 * after the patch succeeds does it write that manifest into the folder. A failed patch therefore
 * keeps the older saved version, and the listing still shows an update. UpdateAsync and
 * UninstallAsync report "status" events and return exceptions as results, while ListAsync lets
 * them propagate.
 */
using System.Text.Json;
using Autoupdater.Models;
using PatcherLib.ZSync;

namespace Autoupdater;

/// <summary>
/// Lists, installs, updates and uninstalls the apps that the update server holds. The server
/// lists its folders as JSON: the apps at its root (blocks/ is no app), and in each app folder
/// its platform folders, each with a manifest.json, and one image file.
/// </summary>
public class AutoupdaterService
{
    private const string ManifestFileName = "manifest.json";

    private readonly HttpFileAccess _fileAccess = new();

    public async Task<List<GameInfo>> ListAsync(Platform platform, DirectoryInfo directory, CancellationToken token)
    {
        var games = new List<GameInfo>();
        // "/" asks for the server's root listing; each directory there is taken as one app.
        foreach (AutoIndexEntry app in await ListFolderAsync("/", token))
        {
            if (app.Type != "directory" || app.Name == "blocks")
                continue;

            List<AutoIndexEntry> entries = await ListFolderAsync($"{app.Name}/", token);
            // Only the first file entry of an app folder becomes its image; any further files are
            // ignored.
            AutoIndexEntry? image = entries.FirstOrDefault(entry => entry.Type == "file");
            var game = new GameInfo
            {
                Name = app.Name,
                Platforms = entries.Where(entry => entry.Type == "directory").Select(entry => entry.Name).ToList(),
                Installed = Directory.Exists(Path.Combine(directory.FullName, app.Name)),
            };
            if (image != null)
            {
                byte[]? data = await _fileAccess.FetchFileAsync($"{app.Name}/{image.Name}", token);
                // The extension without its dot becomes the image type, so cover.png holding bytes
                // 1, 2, 3 gives "data:image/png;base64,AQID".
                game.Image = $"data:image/{Path.GetExtension(image.Name).TrimStart('.')};base64,{Convert.ToBase64String(data!)}";
            }
            // The update check needs a server folder named exactly as Platform.ToString() gives
            // it, so an app without that platform is never flagged.
            if (game.Installed && game.Platforms.Contains(platform.ToString()))
            {
                string savedPath = Path.Combine(directory.FullName, app.Name, ManifestFileName);
                AppManifest? saved = File.Exists(savedPath)
                    ? JsonSerializer.Deserialize(await File.ReadAllTextAsync(savedPath, token), UpdaterJsonSerializerContext.Default.AppManifest)
                    : null;
                // A missing or unreadable saved manifest gives a null version, which differs from
                // any version the server sets, so the app counts as needing an update.
                game.UpdateAvailable = saved?.Version != (await FetchManifestAsync(app.Name, platform, token)).Version;
            }
            games.Add(game);
        }
        return games;
    }

    public async Task<UpdateResult> UpdateAsync(string appName, Platform platform, DirectoryInfo directory, IProgress<AutoupdaterEvent> progress, CancellationToken token)
    {
        progress.Report(new("status", new OperationStatusPayload(appName, "started", $"Updating {appName}")));
        try
        {
            AppManifest manifest = await FetchManifestAsync(appName, platform, token);
            string appDirectory = Path.Combine(directory.FullName, appName);
            // Blocks are fetched with the same file access as the listings. Each patcher snapshot
            // is forwarded as a "progress" event.
            var patcher = new Patcher(new BlockStoreClient(_fileAccess))
            {
                OnProgressSnapshot = snapshot => progress.Report(new("progress",
                    new UpdateProgressPayload(snapshot.Progress, snapshot.FinishedFiles, snapshot.TotalFiles)))
            };
            await patcher.PatchAsync(appDirectory, manifest, token);
            // PatchAsync creates folders only for the files it writes, so a manifest with no files
            // would otherwise leave no folder to save into.
            Directory.CreateDirectory(appDirectory);
            await File.WriteAllTextAsync(Path.Combine(appDirectory, ManifestFileName),
                JsonSerializer.Serialize(manifest, UpdaterJsonSerializerContext.Default.AppManifest), token);

            progress.Report(new("status", new OperationStatusPayload(appName, "finished", $"{appName} is at version {manifest.Version}")));
            return new UpdateResult(appName, true, "");
        }
        catch (Exception ex)
        {
            // The same message goes out twice: as an error log and as the "failed" status.
            progress.Report(new("log", new LogPayload(ex.Message, "error")));
            progress.Report(new("status", new OperationStatusPayload(appName, "failed", ex.Message)));
            return new UpdateResult(appName, false, ex.Message);
        }
    }

    public Task<UninstallResult> UninstallAsync(string appName, DirectoryInfo directory, IProgress<AutoupdaterEvent> progress, CancellationToken token)
    {
        progress.Report(new("status", new OperationStatusPayload(appName, "started", $"Uninstalling {appName}")));
        string appDirectory = Path.Combine(directory.FullName, appName);
        // Taken before the delete so the result tells whether anything was there. Uninstalling an
        // absent app still succeeds.
        bool wasInstalled = Directory.Exists(appDirectory);
        try
        {
            if (wasInstalled)
                Directory.Delete(appDirectory, true);
            progress.Report(new("status", new OperationStatusPayload(appName, "finished", $"{appName} is not installed")));
            return Task.FromResult(new UninstallResult(appName, wasInstalled, true, ""));
        }
        catch (Exception ex)
        {
            progress.Report(new("status", new OperationStatusPayload(appName, "failed", ex.Message)));
            return Task.FromResult(new UninstallResult(appName, wasInstalled, false, ex.Message));
        }
    }

    private async Task<List<AutoIndexEntry>> ListFolderAsync(string remotePath, CancellationToken token)
    {
        return JsonSerializer.Deserialize(await _fileAccess.FetchStringAsync(remotePath, token), UpdaterJsonSerializerContext.Default.ListAutoIndexEntry)!;
    }

    private async Task<AppManifest> FetchManifestAsync(string appName, Platform platform, CancellationToken token)
    {
        // Builds a path such as "Game/Linux/manifest.json".
        return JsonSerializer.Deserialize(await _fileAccess.FetchStringAsync($"{appName}/{platform}/{ManifestFileName}", token), UpdaterJsonSerializerContext.Default.AppManifest)!;
    }
}

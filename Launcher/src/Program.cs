using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Autoupdater;
using Autoupdater.Models;
using Microsoft.AspNetCore.Builder;
using Photino.NET;
using Photino.NET.Server;

namespace Launcher;

internal class Program
{
    public static bool IsDebugMode = false;

    [STAThread]
    static void Main(string[] args)
    {
        // Wait blocks the STA main thread until the self-update check ends. True means a newer
        // launcher was put in place and started, so this process quits.
        Task<bool> checkUpdate = CheckUpdate(args);
        checkUpdate.Wait();

        if (checkUpdate.IsCompletedSuccessfully && checkUpdate.Result)
            return;

        var app = PhotinoServer.CreateStaticFileServer(args, 8000, 100, "wwwroot/launcher/browser/", out string baseUrl);
        app.MapFallbackToFile("index.html");
        // Not awaited: the server keeps serving in the background while the window's message loop
        // holds the main thread.
        app.RunAsync();

        // Debug mode loads the page from the local Angular dev server instead of the served files.
        string url = IsDebugMode ? "http://localhost:4200" : $"{baseUrl}/index.html";

        Console.WriteLine($"Serving Angular app at {url}");

        var window = new PhotinoWindow()
            .SetTitle("Launcher")
            .SetUseOsDefaultSize(true)
            .Center()
            .SetResizable(true)
            .RegisterCustomSchemeHandler("app", (object? sender, string scheme, string url, out string contentType) =>
            {
                // Every request on the app: scheme gets this same script.
                contentType = "text/javascript";
                return new MemoryStream(Encoding.UTF8.GetBytes(@"
                        (() =>{
                            window.setTimeout(() => {
                                alert(`🎉 Dynamically inserted JavaScript.`);
                            }, 1000);
                        })();
                    "));
            })
            .RegisterWebMessageReceivedHandler(async (sender, message) =>
            {
                if (sender is not PhotinoWindow window)
                    return;

                Console.WriteLine($"Received message: {message}");

                Request? request = JsonSerializer.Deserialize(message, LauncherJsonSerializerContext.Default.Request);
                // A message that deserializes to null gets no reply at all.
                if (request == null)
                    return;

                try
                {
                    // Every reply carries request.Id, so the page can match answers to its
                    // requests.
                    switch (request.Method)
                    {
                        case "list":
                            await HandleListAsync(window, request);
                            break;
                        case "update":
                            await HandleUpdateAsync(window, request);
                            break;
                        case "uninstall":
                            await HandleUninstallAsync(window, request);
                            break;
                        case "launch":
                            await HandleLaunchAsync(window, request);
                            break;

                        default:
                            SendError(window, request.Id, $"Unknown method: {request.Method}");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from a handler goes back to the page as the error for this
                    // request, with its stack trace.
                    SendError(window, request.Id, ex.Message + "\n\n\n" + ex.StackTrace);
                }
            })
            .Load(url);

        window.WaitForClose();
    }

    private static async Task HandleListAsync(PhotinoWindow window, Request request)
    {
        ListPayload? payload =
            DeserializePayload<ListPayload>(request.Payload);
        if (payload == null)
        {
            SendError(window, request.Id, "Missing payload.");
            return;
        }

        // A missing or unknown platform name falls back to the running OS.
        Platform platform = ResolvePlatform(payload.Platform);

        DirectoryInfo directory = ResolveDirectory(payload.Directory);

        // The default token means a listing can't be cancelled.
        List<GameInfo> games = await new AutoupdaterService().ListAsync(platform, directory, default);

        SendResponse(window, request.Id, games);
    }

    private static async Task HandleUpdateAsync(PhotinoWindow window, Request request)
    {
        UpdatePayload? payload = DeserializePayload<UpdatePayload>(request.Payload);
        if (payload == null || string.IsNullOrWhiteSpace(payload.AppName))
        {
            SendError(window, request.Id, "Missing appName.");
            return;
        }

        Platform platform = ResolvePlatform(payload.Platform);
        DirectoryInfo directory = ResolveDirectory(payload.Directory);

        // Progress<T> posts each event to the captured context or the thread pool rather than
        // running it inside the service's Report call. Every event reaches the page as an "event"
        // message, apart from the final response.
        IProgress<AutoupdaterEvent> progress = new Progress<AutoupdaterEvent>((evt) =>
        {
            UpdateEvent eventPayload = new("event", evt.Event, evt.Payload);
            var res = JsonSerializer.Serialize(eventPayload, LauncherJsonSerializerContext.Default.Options);
            window.SendWebMessage(res);
        });

        UpdateResult response = await new AutoupdaterService().UpdateAsync(payload.AppName, platform, directory, progress, default);
        SendResponse(window, request.Id, response);
    }

    private static async Task HandleUninstallAsync(PhotinoWindow window, Request request)
    {
        UninstallPayload? payload = DeserializePayload<UninstallPayload>(request.Payload);
        if (payload == null || string.IsNullOrWhiteSpace(payload.AppName))
        {
            SendError(window, request.Id, "Missing appName.");
            return;
        }

        DirectoryInfo directory = ResolveDirectory(payload.Directory);

        IProgress<AutoupdaterEvent> progress = new Progress<AutoupdaterEvent>((evt) =>
        {
            UpdateEvent eventPayload = new("event", evt.Event, evt.Payload);
            var res = JsonSerializer.Serialize(eventPayload, LauncherJsonSerializerContext.Default.Options);
            window.SendWebMessage(res);
        });

        UninstallResult response = await new AutoupdaterService().UninstallAsync(payload.AppName, directory, progress, default);
        SendResponse(window, request.Id, response);
    }

    private static async Task HandleLaunchAsync(PhotinoWindow window, Request request)
    {
        LaunchPayload? payload = DeserializePayload<LaunchPayload>(request.Payload);
        if (payload == null || string.IsNullOrWhiteSpace(payload.AppName))
        {
            SendError(window, request.Id, "Missing appName.");
            return;
        }

        // The name is used as a folder and file name under the current directory, so it must be a
        // single plain folder name.
        if (!IsPlainAppName(payload.AppName))
        {
            SendError(window, request.Id, "Invalid appName.");
            return;
        }

        string workingDirectory = Path.Combine(Directory.GetCurrentDirectory(), payload.AppName);
        // The patcher installs files without permissions, and elsewhere than on Windows the app's .exe must be executable.
        string executable = Path.Combine(workingDirectory, payload.AppName + ".exe");
        // Only the user's execute bit is added; the other mode bits stay as they are.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);

        using System.Diagnostics.Process process = new()
        {
            StartInfo = new()
            {
                FileName = payload.AppName + ".exe",
                WorkingDirectory = workingDirectory,
                UseShellExecute = true
            }
        };

        process.Start();

        // The reply to "launch" is sent only once the started app has exited.
        await process.WaitForExitAsync();

        SendResponse(window, request.Id, true);
    }

    private static bool IsPlainAppName(string appName)
    {
        // "." and ".." pass the character checks but name the base folder or its parent.
        if (appName is "." or "..")
            return false;
        // Separators and ':' are rejected on every OS, because on Unix GetInvalidFileNameChars
        // holds only '/' and '\0'.
        if (appName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || appName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0)
            return false;
        // The last check requires that the resolved folder's parent is exactly the base folder.
        // For example, "/opt/launcher" with "Game" gives "/opt/launcher/Game", whose parent
        // matches once trailing separators are trimmed.
        string baseDirectory = Path.GetFullPath(Directory.GetCurrentDirectory());
        string appDirectory = Path.GetFullPath(Path.Combine(baseDirectory, appName));
        return string.Equals(Path.GetDirectoryName(appDirectory), baseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static TPayload? DeserializePayload<TPayload>(JsonElement? payload)
    {
        // An absent or JSON-null payload gives default, which the handlers answer with "Missing
        // payload." or "Missing appName.".
        if (payload is null || payload.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return default;
        return JsonSerializer.Deserialize<TPayload>(payload.Value, LauncherJsonSerializerContext.Default.Options);
    }

    private static DirectoryInfo ResolveDirectory(string? directory)
    {
        // A null or blank directory means the current working directory.
        return string.IsNullOrWhiteSpace(directory) ? new DirectoryInfo("./") : new DirectoryInfo(directory);
    }

    private static Platform ResolvePlatform(string? platformName)
    {
        // Names match case-insensitively. "mac", "macos" and "osx" all select the universal macOS
        // build.
        if (!string.IsNullOrWhiteSpace(platformName))
        {
            if (string.Equals(platformName, "windows", StringComparison.OrdinalIgnoreCase))
                return Platform.Win64;
            if (string.Equals(platformName, "linux", StringComparison.OrdinalIgnoreCase))
                return Platform.Linux;
            if (string.Equals(platformName, "mac", StringComparison.OrdinalIgnoreCase)
                || string.Equals(platformName, "macos", StringComparison.OrdinalIgnoreCase)
                || string.Equals(platformName, "osx", StringComparison.OrdinalIgnoreCase))
                return Platform.macOSUniversal;
        }

        // Without a usable name, the platform of the running OS is used, checked in this order.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return Platform.Linux;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return Platform.macOSUniversal;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Platform.Win64;

        throw new PlatformNotSupportedException("Unbekannte Plattform");
    }

    private static void SendResponse(PhotinoWindow window, string id, object result)
    {
        // Results and errors both go out with type "response"; progress goes out as "event".
        var response = new Response(id, "response", result);
        var json = JsonSerializer.Serialize(response, LauncherJsonSerializerContext.Default.Options);
        window.SendWebMessage(json);
    }

    private static void SendError(PhotinoWindow window, string id, string error)
    {
        var response = new ErrorResponse(id, "response", error);
        var json = JsonSerializer.Serialize(response, LauncherJsonSerializerContext.Default.Options);
        window.SendWebMessage(json);
    }

    private static async Task<bool> CheckUpdate(string[] args)
    {
        var currentDirectory = Directory.GetCurrentDirectory();
        // The name is fixed, whatever the running file is called.
        var executableName = "Launcher.exe";

        // The check runs only when the process was started through a file ending in ".exe". For
        // example, "Launcher.exe" is checked, but "Launcher.dll" run through dotnet skips it.
        var updated = Path.GetExtension(Path.GetFileName(Environment.GetCommandLineArgs()[0])) == ".exe";
        if (updated)
            updated = await Replacer.UpdateExecutable(currentDirectory, executableName, args, default);

        return updated;
    }
}

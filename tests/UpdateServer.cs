/*
 * Provides one update server for every test class in the "server" collection. The constructor
 * picks a free port, starts the serve script on an empty temp folder and sets AUTOPATCHER_URL.
 * Dispose stops the server. The static helpers create temp build folders and compare a folder with
 * a build.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Autoupdater.Models;

namespace Tests;

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<UpdateServer>
{
}

/// <summary>
/// nginx started by stubs/update-server/serve on a free port, serving an empty folder, with
/// AUTOPATCHER_URL pointing at it; apps are put there with stubs/update-server/publish.
/// </summary>
public sealed class UpdateServer : IDisposable
{
    /// <summary>
    /// Found by walking up from the test binaries to the folder that holds Launcher.slnx.
    /// </summary>
    private static readonly string Scripts = Path.Combine(FindCheckout(AppContext.BaseDirectory), "stubs", "update-server");
    private readonly string _port;

    public string Root { get; } = NewFolder();

    public UpdateServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The port is released before the server binds it.
        _port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        // Run checks for exit code 0, so a server that fails to start fails the fixture.
        Run("serve", Root, _port);
        Environment.SetEnvironmentVariable("AUTOPATCHER_URL", $"http://127.0.0.1:{_port}");
    }

    public void Publish(string build, string app, string version, Platform platform = Platform.Linux) =>
        Run("publish", Root, build, app, platform.ToString(), version, "8");

    public void Dispose() => Run("serve", "stop", _port);

    public static string NewFolder() => Directory.CreateTempSubdirectory("launcher-tests").FullName;

    /// <summary>A build folder holding these files, by relative path and text.</summary>
    public static string Build(params (string Path, string Text)[] files)
    {
        string folder = NewFolder();
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllText(Path.Combine(folder, path), text);
        }
        return folder;
    }

    public static void AssertHoldsBuild(string build, string folder)
    {
        // Only the build's files are compared, so extra files in the folder are allowed.
        foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(folder, Path.GetRelativePath(build, file))));
    }

    private static void Run(string script, params string[] args)
    {
        using Process process = Process.Start(Path.Combine(Scripts, script), args);
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static string FindCheckout(string folder) =>
        File.Exists(Path.Combine(folder, "Launcher.slnx")) ? folder : FindCheckout(Path.GetDirectoryName(folder)!);
}

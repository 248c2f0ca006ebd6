using System.Diagnostics;
using PatcherLib.ZSync;

namespace Autoupdater;

public static class Replacer
{
    /// <summary>
    /// Puts the server's newest executableName in place of the running one and starts it with the
    /// same args; true when it did, so that the caller exits. The same file, none on the server
    /// or the server unreachable: false.
    /// </summary>
    public static async Task<bool> UpdateExecutable(string currentDirectory, string executableName, string[] args, CancellationToken token)
    {
        string path = Path.Combine(currentDirectory, executableName);
        string oldPath = path + ".old";
        // The earlier launcher may still be exiting, and then its file can't be deleted yet.
        try { File.Delete(oldPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        byte[]? newest;
        try
        {
            newest = await new HttpFileAccess().FetchFileAsync(executableName, token);
        }
        catch (HttpRequestException)
        {
            return false;
        }
        byte[] current = File.Exists(path) ? await File.ReadAllBytesAsync(path, token) : [];
        if (newest == null || newest.SequenceEqual(current))
            return false;

        // A running executable can be renamed, but not overwritten.
        if (File.Exists(path))
            File.Move(path, oldPath, true);
        await File.WriteAllBytesAsync(path, newest, token);
        if (!OperatingSystem.IsWindows() && File.Exists(oldPath))
            File.SetUnixFileMode(path, File.GetUnixFileMode(oldPath));

        Process.Start(new ProcessStartInfo(path, args) { WorkingDirectory = currentDirectory });
        return true;
    }
}

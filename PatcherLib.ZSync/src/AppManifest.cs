/*
 * Data model for a patch manifest: a version, a block size and a list of file entries, each with
 * its relative path, size and block hashes.
 */
namespace PatcherLib.ZSync;

public class AppManifest
{
    public string Version { get; set; } = string.Empty;
    public int BlockSize { get; set; }
    public List<FileEntry> Files { get; set; } = new();
}

public class FileEntry
{
    public string RelativePath { get; set; } = string.Empty;
    public long Size { get; set; }
    public List<string> BlockHashes { get; set; } = new();
}

/*
 * Downloads one stored block by its hash by turning the hash into a relative path and fetching it
 * through HttpFileAccess.
 */
using System.Net.Http;

namespace PatcherLib.ZSync;

public class BlockStoreClient
{
    private readonly HttpFileAccess _fileAccess;

    public BlockStoreClient(HttpFileAccess access)
    {
        _fileAccess = access;
    }

    public async Task<byte[]?> DownloadBlockAsync(string hash, CancellationToken token)
    {
        // The path is relative, so it resolves against the HttpClient base address; a hash "ab12"
        // fetches blocks/ab12.block.
        string remotePath = $"blocks/{hash}.block";
        return await _fileAccess.FetchFileAsync(remotePath, token);
    }
}

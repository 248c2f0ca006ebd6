/*
 * Patches files in place from a block store. Each file is described by an ordered list of block
 * hashes. PatchAsync seeds one progress entry per file, keyed by full path, and runs the inherited
 * RenderProgress alongside the patching. It patches the files one at a time and shares a map of
 * already-downloaded blocks, so a later file copies such blocks from disk. PatchFileAsync hashes
 * the local file in blockSize steps and leaves it untouched when the hash list already matches.
 * Otherwise it assembles a ".part" file and moves it over the original.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using PatcherLib.ZSync.ConsoleReporter;

namespace PatcherLib.ZSync;

public class Patcher : ProgressRenderer
{
    private readonly BlockStoreClient _blockStore;

    public Patcher(BlockStoreClient blockStore)
    {
        _blockStore = blockStore;
    }

    /// <summary>
    /// Brings every file of the manifest under basePath to its blocks; files it doesn't name stay.
    /// </summary>
    public async Task PatchAsync(string basePath, AppManifest manifest, CancellationToken token)
    {
        // Progress starts at -1 until the file has been checked.
        var progressData = new ConcurrentDictionary<string, FilePatchProgress>();
        foreach (FileEntry entry in manifest.Files)
            progressData[FullPath(basePath, entry)] = new FilePatchProgress { FileName = entry.RelativePath, Progress = -1 };

        using var renderSource = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The render token is linked to the caller's, so cancelling the caller also stops the
        // display.
        Task render = RenderProgress(basePath, progressData, manifest.Files.Count, renderSource.Token);
        bool allFinished = false;
        try
        {
            // Where each downloaded block now stands, so that every hash is downloaded once.
            var downloaded = new Dictionary<string, (string Path, long Offset)>();
            foreach (FileEntry entry in manifest.Files)
            {
                string path = FullPath(basePath, entry);
                await PatchFileAsync(path, entry, manifest.BlockSize, progressData[path], downloaded, token);
            }
            // With zero files nothing ever finishes, so an empty manifest counts as not all
            // finished and the display is cancelled.
            allFinished = manifest.Files.Count > 0;
        }
        finally
        {
            // The display ends by itself once every file is finished; otherwise it runs until cancelled.
            if (!allFinished)
                renderSource.Cancel();
            // Awaiting the render surfaces its own failures; only its cancellation is swallowed.
            try { await render; }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// Full paths make the dictionary keys match between the seeding loop and the patch loop.
    /// </summary>
    private static string FullPath(string basePath, FileEntry entry) => Path.GetFullPath(Path.Combine(basePath, entry.RelativePath));

    private async Task PatchFileAsync(string path, FileEntry entry, int blockSize, FilePatchProgress progress,
        Dictionary<string, (string Path, long Offset)> downloaded, CancellationToken token)
    {
        // Offset of each block-aligned block that the local file already holds, by hash.
        var local = new Dictionary<string, long>();
        var localHashes = new List<string>();
        using SafeFileHandle? input = File.Exists(path) ? File.OpenHandle(path) : null;
        // A 24-byte file with blockSize 8 is hashed at offsets 0, 8 and 16; a 20-byte file ends
        // with a 4-byte block.
        for (long offset = 0; input != null && offset < RandomAccess.GetLength(input); offset += blockSize)
        {
            string hash = BlockHasher.CalculateHash(await ReadBlockAsync(input, offset, blockSize, token));
            // TryAdd keeps the first offset when a hash repeats inside the file.
            local.TryAdd(hash, offset);
            localHashes.Add(hash);
        }

        // Equal hash lists leave the file unwritten, so its write time stays. A missing file with
        // an empty hash list still goes on and is created empty.
        if (input != null && localHashes.SequenceEqual(entry.BlockHashes))
        {
            progress.Progress = 1;
            progress.IsFinished = true;
            return;
        }

        // Counts each distinct hash that needs downloading once: for [A, B, A, C] with A local,
        // the total is 2.
        progress.TotalBlocksToProcess = entry.BlockHashes.Distinct().Count(hash => !local.ContainsKey(hash) && !downloaded.ContainsKey(hash));
        progress.Progress = 0;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string partPath = path + ".part";
        // Blocks downloaded for this file, by their offset in it.
        var added = new Dictionary<string, long>();
        var stopwatch = Stopwatch.StartNew();
        using (var output = new FileStream(partPath, FileMode.Create, FileAccess.ReadWrite))
        {
            foreach (string hash in entry.BlockHashes)
            {
                byte[] block;
                if (local.TryGetValue(hash, out long offset))
                    block = await ReadBlockAsync(input!, offset, blockSize, token);
                else if (added.TryGetValue(hash, out offset))
                {
                    // The written bytes may still sit in the stream's buffer, so they are flushed
                    // before the handle reads them back.
                    await output.FlushAsync(token);
                    block = await ReadBlockAsync(output.SafeFileHandle, offset, blockSize, token);
                }
                else if (downloaded.TryGetValue(hash, out var source))
                {
                    using SafeFileHandle handle = File.OpenHandle(source.Path);
                    // Earlier files were already moved to their final path, which is where the
                    // downloaded map points.
                    block = await ReadBlockAsync(handle, source.Offset, blockSize, token);
                }
                else
                {
                    block = (await _blockStore.DownloadBlockAsync(hash, token))!;
                    // The position before writing is where this block will start in the file.
                    added[hash] = output.Position;
                    progress.BytesProcessed += block.Length;
                    // Reached only for hashes counted in TotalBlocksToProcess, so the divisor is
                    // at least 1. For example, 1 of 2 gives 0.5.
                    progress.Progress = (double)added.Count / progress.TotalBlocksToProcess;
                    // Bytes per second; the 1 ms floor avoids dividing by zero right after the
                    // start.
                    progress.Rate = (long)(progress.BytesProcessed / Math.Max(stopwatch.Elapsed.TotalSeconds, 0.001));
                }
                await output.WriteAsync(block, token);
            }
        }
        // Closes the old file before it is replaced, since an open handle can block the move on
        // Windows.
        input?.Dispose();
        File.Move(partPath, path, true);
        // Recorded only after the move, so later files read these blocks from the final path.
        foreach (var (hash, offset) in added)
            downloaded[hash] = (path, offset);
        progress.IsFinished = true;
    }

    /// <summary>
    /// Reads the block at offset; the last block of a file is shorter than blockSize.
    /// </summary>
    private static async Task<byte[]> ReadBlockAsync(SafeFileHandle handle, long offset, int blockSize, CancellationToken token)
    {
        // With a 20-byte file, offset 16 and blockSize 8, the buffer is 4 bytes long.
        byte[] block = new byte[Math.Min(blockSize, RandomAccess.GetLength(handle) - offset)];
        await RandomAccess.ReadAsync(handle, block, offset, token);
        return block;
    }
}

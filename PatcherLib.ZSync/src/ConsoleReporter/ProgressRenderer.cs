/*
 * Reports patch progress by polling a shared dictionary of per-file FilePatchProgress entries
 * every 200 ms until every file is finished or the token is cancelled. Subclasses call
 * RenderProgress, which chooses the output. If either callback field is set, it sends the finished
 * count and a fraction to the callbacks. Otherwise it redraws a fixed block of console lines in
 * place.
 */
using System.Collections.Concurrent;

namespace PatcherLib.ZSync.ConsoleReporter;

public sealed record ProgressSnapshot(int FinishedFiles, int TotalFiles, float Progress);

public class ProgressRenderer
{

    /// <summary>
    /// Setting either callback switches RenderProgress from console drawing to callback reporting;
    /// when both are set, both are called on each poll.
    /// </summary>
    public Action<float, string>? OnProgress;

    public Action<ProgressSnapshot>? OnProgressSnapshot;
    
    /// <summary>
    /// Divides by 1024 while the rounded quotient is at least 1, stopping at TB: 1536 gives 1.5 KB,
    /// and 600 already rounds to 1, so it shows as 0.6 KB.
    /// </summary>
    protected static string FormatBytes(long bytes)
    {
        string[] suf = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        decimal size = bytes;
        while (Math.Round(size / 1024) >= 1 && i < suf.Length - 1)
        {
            size /= 1024;
            i++;
        }
        return $"{size:n1} {suf[i]}";
    }

    protected static string FormatRate(long bytesPerSecond) => FormatBytes(bytesPerSecond) + "/s";

    protected async Task RenderProgress(string basePath, ConcurrentDictionary<string, FilePatchProgress> progressData, int totalFiles, CancellationToken token)
    {
        // With no callbacks, output is drawn only when the console is not redirected, and any
        // exception from drawing is caught and ignored, so it never reaches the caller.
        if (OnProgress == null && OnProgressSnapshot == null)
        {
            try
            {
                if (!Console.IsOutputRedirected)
                {
                    await RenderProgressToConsole(basePath, progressData, totalFiles, token);
                }
            }
            catch
            {
            }
        }
        else
        {
            await RenderProgressToCallback(progressData, totalFiles, token);
        }
    }

    private async Task RenderProgressToCallback(ConcurrentDictionary<string, FilePatchProgress> progressData, int totalFiles, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            int finished = progressData.Values.Count(p => p.IsFinished);
            // Zero total files yields 0 instead of dividing by zero.
            float progress = totalFiles > 0 ? (float)finished / totalFiles : 0f;

            var snapshot = new ProgressSnapshot(finished, totalFiles, progress);

            OnProgress?.Invoke(progress, $"Files: {finished}/{totalFiles}");
            OnProgressSnapshot?.Invoke(snapshot);

            // With zero total files this condition is never true, so the loop runs until
            // cancellation; cancelling during the delay throws TaskCanceledException to the
            // caller.
            if (totalFiles > 0 && finished >= totalFiles)
            {
                break;
            }
            await Task.Delay(200, token);
        }
    }

    private async Task RenderProgressToConsole(string basePath, ConcurrentDictionary<string, FilePatchProgress> progressData, int totalFiles, CancellationToken token)
    {
        // Remembers the starting row so that each pass overwrites the same block instead of
        // scrolling.
        int top = Console.CursorTop;
        int lastLineCount = 0;

        while (!token.IsCancellationRequested)
        {
            int finished = progressData.Values.Count(p => p.IsFinished);

            Console.SetCursorPosition(0, top);
            Console.WriteLine($"Status: {finished}/{totalFiles} Dateien abgeschlossen.");

            // Every file is listed, finished ones with their finished row.
            foreach (var (path, progress) in progressData)
            {
                string relPath = Path.GetRelativePath(basePath, path);
                string line;
                if (progress.IsFinished)
                {
                    string sizeStr = progress.TotalBlocksToProcess == 0 ? "Bereits aktuell." : "Abgeschlossen. (" + FormatBytes(progress.BytesProcessed) + ")";
                    line = $"✅ {relPath,-50} | {sizeStr}";
                }
                else if (progress.Progress < 0)
                {
                    line = $"🔄 {relPath,-50} | Vergleiche...";
                }
                else
                {
                    // The fraction times 20 gives the number of filled cells: 0.45 fills 9, padded
                    // with spaces to 20.
                    string bar = new string('█', (int)(progress.Progress * 20)).PadRight(20);
                    string sizeStr = $"{FormatBytes(progress.BytesProcessed)} @ {FormatRate(progress.Rate)}";
                    line = $"🔄 {relPath,-50} | {progress.Progress:P0} [{bar}] | {sizeStr}";
                }
                // Padding to the window width blanks out leftovers from a longer line drawn on an
                // earlier pass.
                Console.WriteLine(line.PadRight(Console.WindowWidth - 1));
            }
            // One line was written above for each entry.
            int currentDisplayedLines = progressData.Count;

            // When there are fewer entries than on the last pass, the rows left over from that
            // pass are overwritten with spaces.
            if (currentDisplayedLines < lastLineCount)
            {
                for (int i = currentDisplayedLines; i < lastLineCount; i++)
                {
                    Console.SetCursorPosition(0, top + i);
                    Console.Write(new string(' ', Console.WindowWidth - 1));
                }
            }
            lastLineCount = currentDisplayedLines;

            if (totalFiles > 0 && finished >= totalFiles)
            {
                break;
            }
            // Unlike the callback loop, cancellation here ends the loop quietly.
            try { await Task.Delay(200, token); }
            catch (TaskCanceledException) { break; }
        }
        // Returns to the top row and writes newlines, at least one more than the listed lines and
        // up to the window bottom, so later output starts below the block; for example, top 5 in a
        // 30-row window writes 25.
        Console.SetCursorPosition(0, top);

        for (int i = 0; i < Math.Max(Console.WindowHeight - top, lastLineCount + 1); i++)
        {
            Console.WriteLine();
        }
    }
}

/*
 * Mutable per-file progress state read by ProgressRenderer; a negative Progress, or a finished
 * file with zero blocks, changes how the console line looks.
 */
namespace PatcherLib.ZSync;

public class FilePatchProgress
{
    public double Progress { get; set; }
    public int TotalBlocksToProcess { get; set; }
    public long BytesProcessed { get; set; }
    private string _fileName = string.Empty;
    public string FileName { set => _fileName = value; }
    public long Rate { get; set; }
    public bool IsFinished { get; set; }
}

namespace PatcherLib.ZSync;

public class FilePatchProgress
{
    /// <summary>
    /// Negative while comparing; otherwise a fraction from 0 to 1.
    /// </summary>
    public double Progress { get; set; }
    public int TotalBlocksToProcess { get; set; }
    public long BytesProcessed { get; set; }
    private string _fileName = string.Empty;
    public string FileName { set => _fileName = value; }
    private long _rate;
    public long Rate { get => _rate; set => _rate = value; }
    public bool IsFinished { get; set; }
}

namespace XView.App.Upscale;

/// <summary>
/// Marks a work folder as in use for one run. Disposing only takes the mark off: the result files
/// inside stay, because the comparison that follows still shows them.
/// </summary>
internal sealed class WorkDirectoryLease : IDisposable
{
    private readonly HashSet<string> _inUse;
    private readonly string _directory;

    internal WorkDirectoryLease(HashSet<string> inUse, string directory)
    {
        _inUse = inUse;
        _directory = directory;
    }

    public void Dispose() => _inUse.Remove(_directory);
}

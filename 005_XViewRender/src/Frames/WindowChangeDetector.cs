using System.Runtime.CompilerServices;
using XView.Abstractions;

namespace XView.Render.Frames;

/// <summary>
/// Rising-edge typed detector for prewarm admission. The timer adapter hosts one instance and
/// never owns viewer policy nor keeps a stringly window key.
/// </summary>
public sealed class WindowChangeDetector
{
    // One 64-bit scalar hash key; deliberately not SHA/DataContractJson for this UI tick path.
    const long Seed = unchecked((long)0xcbf29ce484222325UL);
    const long Prime = 1099511628211L;

    long _key;
    bool _primed;

    public long Key => _key;
    public int ChangeCount { get; private set; }

    public bool HasChanged(in PageWindow window)
    {
        long key = KeyOf(in window);
        // The first call after construction or Reset always reports a change, even if the key
        // equals the stored zero.
        if (_primed && key == _key)
            return false;

        _key = key;
        _primed = true;
        ChangeCount++;
        return true;
    }

    public void Reset()
    {
        _primed = false;
        _key = 0;
    }

    static long KeyOf(in PageWindow window)
    {
        // Explicit scalar multiplications avoid a JIT combine helper over eight
        // independent fields. This path is refreshed every preview tick.
        return ((((((((Seed
            ^ window.CurrentIndex) * Prime
            ^ window.VisibleFirst) * Prime
            ^ window.VisibleLast) * Prime
            ^ window.TargetPixelWidth) * Prime
            ^ window.TargetPixelHeight) * Prime
            ^ (int)window.Intent) * Prime
            ^ (int)window.ReadingDirection) * Prime
            ^ (long)(window.PageVelocity * 4f)) * Prime;
    }
}

using System;

namespace Privabex.App;

// The work-area (size-picker) fallback chain: the monitor the MAIN WINDOW is
// on, then the first attached monitor, then the live window size, then 0,0 =
// no picker. Platform-free ORDER chain — the monitor reads inject; the
// OUTCOME tuple is the consumer's.
public static class WorkAreaChoice
{
    public static (double Width, double Height) Choose(
        Func<(int Width, int Height)?> windowMonitor,
        Func<(int Width, int Height)?> firstMonitor,
        Func<(int Width, int Height)>  windowSize)
    {
        foreach (var attempt in new Func<(int, int)?>[] { windowMonitor, firstMonitor })
        {
            try
            {
                // A monitor read counts only with both sides positive; null, non-positive or
                // throwing reads fall to the next source.
                if (attempt() is ({ } a, { } b) && a > 0 && b > 0)
                    return (a, b);
            }
            catch
            {
            }
        }

        // Window size is returned unchecked; only a throw yields 0,0.
        try
        {
            var (w, h) = windowSize();
            return (w, h);
        }
        catch
        {
            return (0, 0);
        }
    }
}

/*
 * Keeps a locked reference count so Media Foundation is started by the first successful Acquire
 * and shut down by the matching last Release. A failed startup leaves the count at zero.
 */
namespace BrinoRen.Remote;

/// <summary>
/// حساب مرجعي لبدء وإيقاف Media Foundation عبر المعالجات المختلفة.
/// </summary>
internal static class MediaFoundationRuntime
{
    private static readonly Lock Gate = new();
    private static int _count;

    public static bool Acquire()
    {
        lock (Gate)
        {
            if (_count > 0)
            {
                _count++;
                return true;
            }

            if (MediaFoundation.MFStartup(MediaFoundation.MF_VERSION, 1) < 0)
            {
                return false;
            }

            _count = 1;
            return true;
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            // Extra releases at zero are ignored; shutdown runs only when the count drops from one
            // to zero.
            if (_count <= 0 || --_count > 0)
            {
                return;
            }
            MediaFoundation.MFShutdown();
        }
    }
}

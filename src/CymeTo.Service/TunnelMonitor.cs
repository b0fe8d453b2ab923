/*
 * Runs an observation only when both semaphores can be taken at once without waiting; if either is
 * busy it returns false rather than blocking.
 */
namespace CymeTo.Service;

internal static class TunnelMonitor {
    internal static bool TryRun(SemaphoreSlim operation, SemaphoreSlim runtime, Action observe) {
        if (!operation.Wait(0))
            return false;
        try {
            // If this gate is busy, the outer finally still releases the first one.
            if (!runtime.Wait(0))
                return false;
            try { observe(); return true; }
            finally { runtime.Release(); }
        }
        finally { operation.Release(); }
    }
}

/*
 * Disposable host exposing its id, callback table and snapshot, with cancel and timed join.
 */
namespace CymeTo.Service;

internal interface INativeProtectedHost:IDisposable
{
    ulong HostId{get;}NativePhysicalCallbacks Callbacks{get;}NativePhysicalSnapshot Snapshot{get;}void CheckCurrent();void Cancel();bool Join(long milliseconds);
}

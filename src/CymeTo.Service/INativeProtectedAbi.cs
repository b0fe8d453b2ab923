/*
 * Create takes a host id and a callback table by reference and returns a handle that the lifecycle
 * calls then take; CopyResolverText alone needs no handle, taking bytes and returning a native
 * pointer.
 */
namespace CymeTo.Service;

internal interface INativeProtectedAbi
{
    ulong Create(ulong host,ref NativePhysicalCallbacks callbacks);int Start(ulong handle,string envelope,string token,string installation);string Control(ulong handle,string request);string OpenBootstrap(ulong handle);int RunCore(ulong handle,string template);int CloseCore(ulong handle,long milliseconds);int Running(ulong handle);int Stop(ulong handle,long milliseconds);nint CopyResolverText(byte[] text);
}

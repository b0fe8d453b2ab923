/*
 * Defines the callback table handed to native code and the cdecl delegate shapes whose function
 * pointers fill its six fields; every delegate takes the host id as its first argument.
 */
using System.Runtime.InteropServices;
namespace CymeTo.Service;

/// <summary>
/// Sequential layout keeps the pointer fields in declaration order, so native code reading the
/// struct sees Bind through Save in that order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]internal struct NativePhysicalCallbacks{internal nint Bind,Resolve,Cancel,Wait,Minimum,Save;}
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int NativeBind(ulong host,long socket);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate nint NativeResolve(ulong host,nint name);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate void NativeCancel(ulong host);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int NativeWait(ulong host,long milliseconds);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate long NativeMinimum(ulong host);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]internal delegate int NativeSave(ulong host,long revision);

/*
 * Contract for a disposable job that takes managed processes or raw suspended handles, can be
 * asked to stop, and reports whether it is empty.
 */
using System.Diagnostics;
namespace CymeTo.Service;

internal interface INativeOwnedJob:IDisposable{ void Add(Process process);void AddSuspended(nint process);void RequestStop();bool Empty{get;} }

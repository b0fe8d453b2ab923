/*
 * Child process created from start info, with its raw handle, output readers, resume and bounded
 * stop.
 */
using System.Diagnostics;
namespace CymeTo.Service;

internal interface INativeSuspendedChild:IDisposable{void Create(ProcessStartInfo start);nint ProcessHandle{get;}Process Observe();StreamReader Output{get;}StreamReader Error{get;}void Resume();bool StopJoin(TimeSpan budget);}

/*
 * Reads a stored revision and tries to raise it, reporting whether that succeeded.
 */
namespace CymeTo.Service;

internal interface INativeRevisionFloor{long Read();bool Raise(long revision);}

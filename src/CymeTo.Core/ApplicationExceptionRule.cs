/*
 * Records one application path exception that can be switched off.
 */
namespace CymeTo.Core;

public sealed record ApplicationExceptionRule(string Path, bool Enabled = true);

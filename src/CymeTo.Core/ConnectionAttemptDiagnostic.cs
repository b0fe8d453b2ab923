/*
 * Immutable record of one connection attempt and the options it asked for.
 */
namespace CymeTo.Core;
public sealed record ConnectionAttemptDiagnostic(string Id,string Country,string GuiVersion,string GuiArchitecture,bool RequestedBypass,bool RequestedFragmentation);

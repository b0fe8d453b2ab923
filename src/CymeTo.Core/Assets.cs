/*
 * Reads an embedded resource by its name suffix and throws unless exactly one resource matches.
 */
using System.Reflection;

namespace CymeTo.Core;
public static class Assets
{
  public static Stream Open(string name){ var a=typeof(Assets).Assembly; var n=a.GetManifestResourceNames().Single(x=>x.EndsWith("."+name,StringComparison.Ordinal)); return a.GetManifestResourceStream(n)!; }
  public static string Text(string name){ using var s=Open(name); using var r=new StreamReader(s); return r.ReadToEnd(); }
}

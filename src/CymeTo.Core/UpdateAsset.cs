/*
 * Immutable value record describing one update download, where Signature defaults to empty when
 * omitted.
 */
namespace CymeTo.Core;

public sealed record UpdateAsset(string Rid, string Url, long Size, string Sha256, string Signature = "");

/*
 * Two immutable records that carry what a native connection needs and what it yields, compared by
 * value; the intent's text form is fixed so it never prints its fields.
 */
using System.Text.Json.Nodes;

namespace CymeTo.Core;

public sealed record NativeConnectionIntent(
    string SubscriptionUrl,
    string DeviceId,
    bool Automatic,
    JsonObject? Bootstrap = null,
    bool Fragmentation = false,
    bool Bypass = false,
    bool PrivateCarrier = false)
{
    /// <summary>
    /// Returns a constant string, so the subscription URL, device ID and bootstrap JSON stay out of
    /// any log or debugger text.
    /// </summary>
    public override string ToString() => "NativeConnectionIntent(redacted)";
}

public sealed record NativeConnectionInfo(
    string LocationId,
    string Name,
    string? Country,
    bool Restricted,
    string? ServerName)
{
    /// <summary>
    /// Spells out all five properties in record-style form, which keeps every one of them visible
    /// in logs.
    /// </summary>
    public override string ToString() => $"{nameof(NativeConnectionInfo)} {{ {nameof(LocationId)} = {LocationId}, {nameof(Name)} = {Name}, {nameof(Country)} = {Country}, {nameof(Restricted)} = {Restricted}, {nameof(ServerName)} = {ServerName} }}";
}

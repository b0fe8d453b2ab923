/*
 * Holds the Windows app's user preferences as an immutable record, with defaults for any property
 * an object initializer leaves unset.
 */
using System.Security.Cryptography;
using CymeTo.Core;

namespace CymeTo.Windows;

public sealed record Preferences
{
    /// <summary>
    /// An instance created without Hwid gets 16 cryptographically random bytes as 32 lowercase hex
    /// characters; a with-expression copies the existing value.
    /// </summary>
    public string Hwid { get; init; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public string Language { get; init; } = "ru";
    public string Appearance { get; init; } = "dark";
    public bool Compact { get; init; }
    public bool AutoConnect { get; init; }
    public bool AutoPing { get; init; }
    public bool AutoUpdates { get; init; } = true;
    public bool Fragmentation { get; init; }
    public bool BypassEnabled { get; init; }
    /// <summary>
    /// Nullable, so null is a third state apart from false.
    /// </summary>
    public bool? BypassMaintenance { get; init; }
    public NativeTransportMode? BypassMaintenanceTransport { get; init; }
    public UserRouting Routing { get; init; } = new();
    public string Url { get; init; } = "";
    public string Subscription { get; init; } = "";
    public string LocationCatalog { get; init; } = "";
    public string SelectedId { get; init; } = "";
    public SubscriptionUsage? Usage { get; init; }
}

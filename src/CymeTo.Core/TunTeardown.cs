using System.Diagnostics;

namespace CymeTo.Core;

/// <summary>
/// After the core stopped, waits until the TUN alias and its PnP device are gone, asking once for
/// the removal of each device instance still installed. Budget bounds the whole wait, which is why
/// BoundedTunCleanup may not allow more.
/// </summary>
public static class TunTeardown
{
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(200);

    /// <summary>One reading: whether Windows still lists the alias, and the PnP instance still installed for it.</summary>
    public readonly record struct Observation(bool AliasPresent, string? PnpInstanceId)
    {
        public bool Gone => !AliasPresent && PnpInstanceId is null;
    }

    /// <param name="deadline">How long to keep polling; by default two seconds short of Budget, so a last removal still fits.</param>
    public static void Wait(Func<Observation> observe, Action<string> remove, Action<string> log, TimeSpan? deadline = null)
    {
        var limit = deadline ?? Budget - TimeSpan.FromSeconds(2);
        var clock = Stopwatch.StartNew();
        var requested = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var state = observe(); !state.Gone; state = observe())
        {
            // The instance id names a device, so only the fact of the removal is logged.
            if (state.PnpInstanceId is { } instance && requested.Add(instance))
            {
                log($"tun.teardown; action=remove-device; alias={(state.AliasPresent ? "present" : "gone")}");
                remove(instance);
                continue;
            }
            if (clock.Elapsed >= limit)
            {
                log($"tun.teardown; result=timeout; alias={(state.AliasPresent ? "present" : "gone")}; device={(state.PnpInstanceId is null ? "gone" : "present")}; ms={clock.ElapsedMilliseconds}");
                // A device that outlived its removal request was held by Windows; an alias left
                // without a device is only released by a restart.
                throw new IOException(state.PnpInstanceId is not null ? "network.adapter-removal-vetoed" : "network.restart-required");
            }
            Thread.Sleep(Poll);
        }
    }
}

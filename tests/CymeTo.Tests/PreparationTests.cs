using CymeTo.Core;

namespace CymeTo.Tests;

public class PreparationTests
{
    /// <summary>
    /// ok fills both the second argument and the eleventh, the one read back as FromService, so a
    /// failed reply also counts as not from the service.
    /// </summary>
    static ControlReply Reply(string phase, bool ok = true, string? version = "1.0.0", string? profile = null) =>
        new(1, ok, phase, profile, null, null, version, null, null, null, ok, null, null, null, null);

    [Fact]
    public async Task ConnectionPreparationDecidesAndVerifiesTheComponent()
    {
        Assert.Equal(ComponentAction.None, ConnectionPreparation.ActionFor(Reply("Connected"), "1.0.0"));
        Assert.Equal(ComponentAction.Install, ConnectionPreparation.ActionFor(Reply("NotInstalled", false, null), "1.0.0"));
        Assert.Equal(ComponentAction.Start, ConnectionPreparation.ActionFor(Reply("ServiceStopped", false, null), "1.0.0"));
        // An older version while Failed asks for an update, but an older version while Connecting
        // is only waited on.
        Assert.Equal(ComponentAction.Update, ConnectionPreparation.ActionFor(Reply("Failed", version: "0.9.0"), "1.0.0"));
        Assert.Equal(ComponentAction.Wait, ConnectionPreparation.ActionFor(Reply("Connecting", version: "0.9.0"), "1.0.0"));
        // A service that exists but neither answers nor is stopped is waited on, never started.
        Assert.Equal(ComponentAction.Wait, ConnectionPreparation.ActionFor(Reply("NotResponding", false, null), "1.0.0"));
        // One counter spans all four EnsureAsync calls below, so its final value shows which paths
        // reached the install delegate.
        var installs = 0;
        Task<bool> Install() { installs++; return Task.FromResult(true); }
        Assert.True(await ConnectionPreparation.EnsureAsync(Reply("NotInstalled", false, null), "1.0.0", () => true, Install, () => Task.FromResult(Reply("Disconnected")), default));
        // Still connected after an install, declined, or only waiting: not usable.
        Assert.False(await ConnectionPreparation.EnsureAsync(Reply("ServiceStopped", false, null), "1.0.0", () => true, Install, () => Task.FromResult(Reply("Connected")), default));
        // The status delegate throws, so a declined confirmation must return false without
        // querying status.
        Assert.False(await ConnectionPreparation.EnsureAsync(Reply("NotInstalled", false, null), "1.0.0", () => false, Install, () => throw new InvalidOperationException(), default));
        // Both delegates throw, so a Wait action asks neither for confirmation nor for status.
        Assert.False(await ConnectionPreparation.EnsureAsync(Reply("Verifying", version: "0.9.0"), "1.0.0", () => throw new InvalidOperationException(), Install, () => throw new InvalidOperationException(), default));
        // Two installs: the not-installed case and the stopped-service case both run the install
        // delegate; the declined and waiting cases never do.
        Assert.Equal(2, installs);
    }

    [Fact]
    public async Task UpdatePreparationDisconnectsOnlyWhenConfirmedAndVerified()
    {
        // Each status read dequeues one reply, so the number of replies is exactly the number of
        // reads PrepareAsync may make.
        async Task<(UpdatePreparationResult, int)> Run(bool confirm, params ControlReply[] replies)
        {
            var queue = new Queue<ControlReply>(replies); var disconnects = 0;
            var result = await UpdatePreparation.PrepareAsync(() => Task.FromResult(queue.Dequeue()), _ => confirm, () => { disconnects++; return Task.CompletedTask; }, default);
            return (result, disconnects);
        }
        // Connected is read twice with the same profile before the single disconnect, then
        // Disconnected confirms it.
        Assert.Equal((UpdatePreparationResult.Ready, 1), await Run(true, Reply("Connected", profile: "s-1"), Reply("Connected", profile: "s-1"), Reply("Disconnected")));
        // Nothing is running, so the service counts as ready without any disconnect.
        Assert.Equal((UpdatePreparationResult.Ready, 0), await Run(true, Reply("NotInstalled", false, null), Reply("ServiceStopped", false, null)));
        Assert.Equal((UpdatePreparationResult.Wait, 0), await Run(true, Reply("Stopping")));
        Assert.Equal((UpdatePreparationResult.Unknown, 0), await Run(true, Reply("NotResponding", false, null)));
        Assert.Equal((UpdatePreparationResult.Cancelled, 0), await Run(false, Reply("Connected")));
        // The state moves from Disconnected to Connecting between reads, which counts as Changed.
        Assert.Equal((UpdatePreparationResult.Changed, 0), await Run(true, Reply("Disconnected"), Reply("Connecting")));
        // A tunnel still up after its disconnect is not ready.
        Assert.Equal((UpdatePreparationResult.DisconnectUnconfirmed, 1), await Run(true, Reply("Failed"), Reply("Connected"), Reply("Connected")));
    }

    [Fact]
    public void DesktopCloseExitsHidesOrMinimizes()
    {
        // The first flag alone selects Exit; when it is false, the second flag chooses the tray
        // over minimizing.
        Assert.Equal(DesktopCloseAction.Exit, DesktopClosePolicy.Decide(true, true));
        Assert.Equal(DesktopCloseAction.HideToTray, DesktopClosePolicy.Decide(false, true));
        Assert.Equal(DesktopCloseAction.Minimize, DesktopClosePolicy.Decide(false, false));
    }
}

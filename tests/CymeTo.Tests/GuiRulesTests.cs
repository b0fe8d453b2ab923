using CymeTo.Core;

namespace CymeTo.Tests;

/// <summary>The Core rule the WPF app's status poll rests on.</summary>
public class GuiRulesTests
{
    private static ControlReply Status(bool ok, string phase, string? error, string? failureId) =>
        new(1, ok, phase, null, error, null, "1.0.0", null, null, failureId, true, null, null, null, null);

    [Fact]
    public void RevocationIsRecheckedOncePerFailureAndAgainAfterANewAttempt()
    {
        var recovery = new ServiceRevocationRecovery();
        Assert.True(recovery.ShouldRecheck(Status(true, "Failed", "native.revoked: detail", "a")));
        Assert.False(recovery.ShouldRecheck(Status(true, "Failed", "native.revoked", "a")));
        // A failed reply leaves the observed failure alone; a new failure id is a new revocation.
        Assert.False(recovery.ShouldRecheck(Status(false, "Failed", "native.revoked", "b")));
        Assert.False(recovery.ShouldRecheck(Status(true, "Failed", "native.revoked", "a")));
        Assert.True(recovery.ShouldRecheck(Status(true, "Failed", "native.revoked", "b")));
        recovery.ConnectionAttemptStarted();
        Assert.True(recovery.ShouldRecheck(Status(true, "Failed", "native.revoked", "b")));
        // Any other phase or error clears it, so the same id counts again afterwards.
        Assert.False(recovery.ShouldRecheck(Status(true, "Failed", "native.unavailable", "c")));
        Assert.False(recovery.ShouldRecheck(Status(true, "Connected", null, null)));
        Assert.True(recovery.ShouldRecheck(Status(true, "Failed", "native.revoked", "b")));
        Assert.True(recovery.ShouldRecheck(Status(true, "Failed", "native.revoked", null)));
    }
}

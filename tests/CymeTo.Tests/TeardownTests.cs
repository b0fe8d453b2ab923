using CymeTo.Core;

namespace CymeTo.Tests;

public class TeardownTests
{
    static (List<string> Removed, List<string> Log) Run(IEnumerable<TunTeardown.Observation> readings, int milliseconds = 300)
    {
        var removed = new List<string>(); var log = new List<string>();
        using var sequence = readings.GetEnumerator();
        TunTeardown.Observation last = default;
        // After the readings run out, the last one is repeated, so Wait keeps seeing the final
        // state until it times out.
        TunTeardown.Wait(() => last = sequence.MoveNext() ? sequence.Current : last, removed.Add, log.Add, TimeSpan.FromMilliseconds(milliseconds));
        return (removed, log);
    }

    [Fact]
    public void RemovesALeftoverDeviceOnceAndReturnsWhenAllIsGone()
    {
        // The device is seen twice but removed and logged only once.
        var (removed, log) = Run([new(true, "PNP\\1"), new(true, "PNP\\1"), new(false, null)]);
        Assert.Equal(["PNP\\1"], removed);
        Assert.Single(log);
        Assert.Empty(Run([new(false, null)]).Removed);
    }

    /// <summary>
    /// A device still present after its removal until the timeout counts as a veto.
    /// </summary>
    [Fact]
    public void DeviceThatOutlivesItsRemovalIsAVeto() =>
        Assert.Equal("network.adapter-removal-vetoed", Assert.Throws<IOException>(() => Run([new(true, "PNP\\1")])).Message);

    /// <summary>
    /// An alias with no device id to remove means a restart is required.
    /// </summary>
    [Fact]
    public void AliasLeftWithoutADeviceNeedsARestart() =>
        Assert.Equal("network.restart-required", Assert.Throws<IOException>(() => Run([new(true, null)])).Message);
}

using CymeTo.Core;

namespace CymeTo.Tests;

public class TeardownTests
{
    static (List<string> Removed, List<string> Log) Run(IEnumerable<TunTeardown.Observation> readings, int milliseconds = 300)
    {
        var removed = new List<string>(); var log = new List<string>();
        using var sequence = readings.GetEnumerator();
        TunTeardown.Observation last = default;
        TunTeardown.Wait(() => last = sequence.MoveNext() ? sequence.Current : last, removed.Add, log.Add, TimeSpan.FromMilliseconds(milliseconds));
        return (removed, log);
    }

    [Fact]
    public void RemovesALeftoverDeviceOnceAndReturnsWhenAllIsGone()
    {
        var (removed, log) = Run([new(true, "PNP\\1"), new(true, "PNP\\1"), new(false, null)]);
        Assert.Equal(["PNP\\1"], removed);
        Assert.Single(log);
        Assert.Empty(Run([new(false, null)]).Removed);
    }

    [Fact]
    public void DeviceThatOutlivesItsRemovalIsAVeto() =>
        Assert.Equal("network.adapter-removal-vetoed", Assert.Throws<IOException>(() => Run([new(true, "PNP\\1")])).Message);

    [Fact]
    public void AliasLeftWithoutADeviceNeedsARestart() =>
        Assert.Equal("network.restart-required", Assert.Throws<IOException>(() => Run([new(true, null)])).Message);

    [Fact]
    public void PreviousDiagnosticsAreLabelledBySlotAndStartTime()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            _ = new DiagnosticHistory(directory, "first");
            File.WriteAllText(Path.Combine(directory, "previous-1.log"), "no header time");
            var history = new DiagnosticHistory(directory, "second");
            Assert.Equal(2, history.Count);
            Assert.Matches(@"^previous-1 · \d{4}-\d{2}-\d{2} \d{2}:\d{2}$", history.Label(0));
            Assert.Equal("previous-2", history.Label(1));
        }
        finally { Directory.Delete(directory, true); }
    }
}

using CymeTo.Core;

namespace CymeTo.Tests;

/// <summary>
/// Each test works on its own temporary folder, so nothing is shared between runs.
/// </summary>
public class SetupTests
{
    [Fact]
    public void TraceKeepsEveryRecordSetupWritesAndReadsBackAsTheCurrentOperation()
    {
        var started = DateTimeOffset.UtcNow;
        // The records in the form Setup's Install, VerifyDriver, Run and Main's catch format them.
        string[] records = [InstallerTrace.Begin("install", SubscriptionClient.AppVersion, started, ConnectionAttemptDiagnostics.NewId()),
            "driver.trust; status=0; kind=Authenticode; bytes=pinned", "installer.result; stage=ProtectFolders; outcome=pending",
            $"installer.child; stage={InstallStage.RegisterService}; exit=0x{1073:X8}",
            $"installer.failure; stage={InstallStage.RegisterService}; error={nameof(System.ComponentModel.Win32Exception)}; hresult=0x{new System.ComponentModel.Win32Exception(5).HResult:X8}"];
        // The folder is deleted in the finally block, so a failed assertion still removes the
        // trace file.
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(folder, InstallerTrace.FileName);
            InstallerTrace.Write(path, records);
            var text = InstallerTrace.Read(path);
            // Read must give back every record unchanged and in order when its text is split on
            // '\n'.
            Assert.Equal(records, text.Split('\n'));
            // Passing the start time attributes the trace to the running operation.
            Assert.StartsWith("installer.trace; scope=current-operation;", InstallerTrace.DescribeOperation(text, started, false));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void ExitCodeNamesTheStageSetupReached()
    {
        // 112 is 0x00000070, the value Describe prints as the exit code.
        Assert.Equal(112, InstallerOutcome.FailureCode(InstallStage.Readiness));
        Assert.Equal("installer.exit; code=0x00000070; stage=Readiness; contract=1", InstallerOutcome.Describe(112));
        Assert.Contains("not ready", InstallerOutcome.Message(112, "en"));
    }
}

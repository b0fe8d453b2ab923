using System.IO.Pipes;
using CymeTo.Core;
using CymeTo.Platform;

namespace CymeTo.Tests;

public class PlatformTests
{
    /// <summary>
    /// The digest mixes upper- and lower-case hex and still parses, so Parse accepts either case;
    /// only non-hex characters or a wrong length are refused.
    /// </summary>
    const string Digest = "aB3d000000000000000000000000000000000000000000000000000000000000";
    /// <summary>
    /// The first two entries always carry Digest; only the third entry takes the rid, path and
    /// digest under test. The default path reaches the JSON as two backslashes, which decode to
    /// one, so Parse sees Core\xray.exe.
    /// </summary>
    static string Manifest(string rid = "win-x64", string path = "Core\\\\xray.exe", string digest = Digest) =>
        $$"""{"rid":"{{rid}}","files":[{"path":"BraleLio.Service.exe","sha256":"{{Digest}}"},{"path":"Core/wintun.dll","sha256":"{{Digest}}"},{"path":"{{path}}","sha256":"{{digest}}"}]}""";

    [Fact]
    public void PackageParsesManifestAndNormalisesPayloadNames()
    {
        // The third entry comes back as Core/xray.exe, so a backslash separator is rewritten to a
        // forward slash.
        var package = InstallationPackage.Parse(Manifest(), true);
        Assert.Equal("win-x64", package.rid);
        Assert.Equal(["BraleLio.Service.exe", "Core/wintun.dll", "Core/xray.exe"], package.files.Select(entry => entry.path));
        // The installed copy need not name the service again; a source package must.
        Assert.Single(InstallationPackage.Parse($$"""{"rid":"win-arm64","files":[{"path":"Core/geoip.dat","sha256":"{{Digest}}"}]}""", false).files);
        Assert.Throws<InvalidDataException>(() => InstallationPackage.Parse($$"""{"rid":"win-arm64","files":[{"path":"Core/geoip.dat","sha256":"{{Digest}}"}]}""", true));
    }

    /// <summary>
    /// Each row breaks exactly one rule (rid, relative path or digest), so a refusal pins that
    /// single check.
    /// </summary>
    [Theory]
    [InlineData("x64", "Core/xray.exe", Digest)]
    [InlineData("win-x64", "../xray.exe", Digest)]
    [InlineData("win-x64", "/etc/xray.exe", Digest)]
    [InlineData("win-x64", "Core/xray.exe", "abc")]
    [InlineData("win-x64", "Core/xray.exe", "zz3d000000000000000000000000000000000000000000000000000000000000")]
    public void PackageRefusesBadRidPathOrDigest(string rid, string path, string digest) =>
        Assert.Throws<InvalidDataException>(() => InstallationPackage.Parse(Manifest(rid, path, digest), true));

    /// <summary>
    /// Refused names cover a parent step, an empty segment, a UNC root, a colon stream suffix, a
    /// trailing dot and the empty string.
    /// </summary>
    [Theory]
    [InlineData("Core\\cymeto-native.dll", "Core/cymeto-native.dll")]
    [InlineData("BraleLio.Service.exe", "BraleLio.Service.exe")]
    [InlineData("Core/../../x.dll", null)]
    [InlineData("Core//x.dll", null)]
    [InlineData("\\\\server\\share\\x.dll", null)]
    [InlineData("Core/x.dll:stream", null)]
    [InlineData("Core/x.dll.", null)]
    [InlineData("", null)]
    public void PayloadNameIsRelativeWithForwardSlashes(string path, string? expected)
    {
        if (expected is null) Assert.Throws<InvalidDataException>(() => InstallationPathPolicy.PayloadName(path));
        else Assert.Equal(expected, InstallationPathPolicy.PayloadName(path));
    }

    /// <summary>The service side as PipeServer runs it: one request read, then a reply or a bare close.</summary>
    static async Task<ControlRequest> Serve(NamedPipeServerStream server, ControlReply? reply)
    {
        // The pipe server exists before SendAsync runs because the caller builds it first; only
        // the wait for a connection is deferred.
        await server.WaitForConnectionAsync();
        var request = await ControlProtocol.ReadAsync<ControlRequest>(server, CancellationToken.None);
        if (reply is not null) await ControlProtocol.WriteAsync(server, reply, CancellationToken.None);
        // Disposing without writing is the bare close that the client has to turn into an
        // IOException.
        server.Dispose();
        return request;
    }

    [Fact]
    public async Task ControlClientExchangesOneFrameAndTurnsASilentCloseIntoIOException()
    {
        var status = new ControlReply(1, true, "Disconnected", null, null, null, "1.0.0", null, null, null, true, null, null, null, null);
        var served = Serve(new NamedPipeServerStream(ControlClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous), status);
        var reply = await ControlClient.SendAsync(new ControlRequest(1, "status", null, null, null, null, null), CancellationToken.None);
        Assert.Equal(("status", "Disconnected", "1.0.0", true), ((await served).Command, reply.Phase, reply.ServiceVersion, reply.FromService));
        // An unauthorized caller gets no reply: the service just closes the pipe.
        served = Serve(new NamedPipeServerStream(ControlClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous), null);
        // The close follows the read, so the request still reaches the server, as the next
        // assertion checks.
        await Assert.ThrowsAnyAsync<IOException>(() => ControlClient.SendAsync(new ControlRequest(1, "disconnect", null, null, null, null, null), CancellationToken.None));
        Assert.Equal("disconnect", (await served).Command);
    }

    [Fact]
    public void FloorStoreProvisionsOnceThenValidatesAndRefusesAHalfInitialisedState()
    {
        // Each store is disposed before the next one opens, so every Ensure sees only what reached
        // disk.
        var state = Directory.CreateTempSubdirectory().FullName;
        try
        {
            using (var store = new NativeFloorInstallerStore(state)) Assert.True(ProtectedRevisionProvisioning.Ensure(store));
            // The floor file must equal, byte for byte, the record built from 1 and the compiled
            // minimum revision.
            Assert.Equal(ProtectedRevisionProvisioning.Record(1, ProtectedRevisionProvisioning.CompiledMinimumRevision), File.ReadAllBytes(Path.Combine(state, ProtectedRevisionProvisioning.FloorName)));
            // A second Ensure on an already provisioned directory writes nothing and returns
            // false.
            using (var store = new NativeFloorInstallerStore(state)) Assert.False(ProtectedRevisionProvisioning.Ensure(store));
            // With the floor present but the marker gone, Ensure throws instead of provisioning
            // again.
            File.Delete(Path.Combine(state, ProtectedRevisionProvisioning.MarkerName));
            using (var store = new NativeFloorInstallerStore(state))
                Assert.Equal("protected.floor-initialization-incomplete", Assert.Throws<IOException>(() => ProtectedRevisionProvisioning.Ensure(store)).Message);
        }
        finally { Directory.Delete(state, true); }
    }

    [Fact]
    public void StartRefusesAChangedOrMissingInstalledFile()
    {
        // VerifyInstalled hashes each installed file through Verify; InstallationAuthority itself needs Windows.
        var installed = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var xray = Path.Combine(installed, "xray.exe");
            File.WriteAllText(xray, "core");
            // The digest is lower-case hex of the file exactly as written, so the first Verify
            // returns without throwing.
            var digest = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(xray))).ToLowerInvariant();
            InstallationFiles.Verify(xray, digest, "Core/xray.exe");
            // Setup's --start then fails at Package (exit 104) and names the type in its failure record.
            File.AppendAllText(xray, "!");
            // The message names the manifest path, not the temporary disk path.
            Assert.Equal("Damaged installation: Core/xray.exe", Assert.Throws<InvalidDataException>(() => InstallationFiles.Verify(xray, digest, "Core/xray.exe")).Message);
            File.Delete(xray);
            // A missing file surfaces as FileNotFoundException rather than as a damaged
            // installation.
            Assert.Throws<FileNotFoundException>(() => InstallationFiles.Verify(xray, digest, "Core/xray.exe"));
        }
        finally { Directory.Delete(installed, true); }
    }
}

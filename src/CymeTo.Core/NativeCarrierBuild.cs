/*
 * Holds build-time switches for the private carrier. From them it derives the transport that
 * availability results must come from and whether fragmentation applies. It also gives the pinned
 * DLL value for each CPU architecture.
 */
using System.Runtime.InteropServices;

namespace CymeTo.Core;

public static class NativeCarrierBuild
{
    public static bool ReleaseEnabled => true;
    public static bool CandidateEnabled => false;
    public static bool Enabled => ReleaseEnabled || CandidateEnabled;

    public static NativeTransportMode AvailabilityTransport =>
        Enabled ? NativeTransportMode.PrivateCarrier : NativeTransportMode.Legacy;

    public static bool? AvailabilityForBuild(bool? value, NativeTransportMode? transport)
        => transport.GetValueOrDefault() == AvailabilityTransport ? value : null;

    public static bool ApplyFragmentation(bool requested, bool bypass) => requested && !(Enabled && bypass);

    public static string? PinnedDll(Architecture architecture) => Enabled
        ? architecture switch
        {
            Architecture.X64 => "728759225c346d07266f163f4c0afab5474aa8d11d6d742e8c1d76ca45217571",
            Architecture.Arm64 => "571a49c07bb8f2097e16a48c512d7887636d354416377941a4442e75632bb576",
            Architecture.X86 => "f38380f5439fdfb7e7bc3fdf3559d8fb87d23340f1fbdb113ad8a161f0a5db72",
            _ => null,
        }
        : null;
}

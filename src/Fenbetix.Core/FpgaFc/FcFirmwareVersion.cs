using Fenbetix.Core.Mavlink;

namespace Fenbetix.Core.FpgaFc;

/// <summary>FC 펌웨어 버전 — <c>FPGA_FC_FIRMWARE_VERSION</c>(148) 풀이.</summary>
/// <remarks>
/// A value bundle so callers don't pass the wire fields out separately and the
/// pieces can't drift apart.
/// </remarks>
public sealed record FcFirmwareVersion(int Major, int Minor, int Patch, string Build)
{
    /// <summary>
    /// Wire/version-behaviour revision exposed by a firmware revision.
    /// Revisions 4-8 share one behaviour profile and map to 3; any other
    /// value passes through unchanged. Null means the revision was not known
    /// (no valid version received yet).
    /// </summary>
    public static int? BehaviorRevision(int? revision)
        => revision is >= 4 and <= 8 ? 3 : revision;

    /// <summary>Version 7 and later persist a setting write before ACKing it.</summary>
    public static bool PersistsWrites(int? revision) => revision >= 7;

    /// <summary>
    /// The protocol revision is the minor byte, checked against SupportedProtocolRevisions 2 to 8.
    /// </summary>
    public int ProtocolRevision => Minor;

    /// <summary>
    /// With an empty build string, no parentheses are added, for example "1.2.3".
    /// </summary>
    public string DisplayText
        => Build.Length == 0 ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch} ({Build})";

    /// <summary>Protocol revisions this GCS admits.</summary>
    public static IReadOnlyList<int> SupportedProtocolRevisions { get; } = [2, 3, 4, 5, 6, 7, 8];

    /// <summary><c>capabilities</c> bitmask.</summary>
    public ulong Capabilities { get; init; }

    /// <summary>FC UID u64. 0 means the firmware predates the UID fields.</summary>
    public ulong Uid { get; init; }

    /// <summary>
    /// UID as four groups of 4 hex digits, e.g. <c>1234-ABCD-0123-4567</c>.
    /// Null when the firmware predates the UID fields.
    /// </summary>
    public string? UidText => FormatUid(Uid);

    /// <summary>MSB-first u64 → <c>XXXX-XXXX-XXXX-XXXX</c> hex groups.</summary>
    public static string? FormatUid(ulong uid)
    {
        // Zero means the firmware sent no UID. X16 keeps leading zeros, so 0xFF gives
        // "0000-0000-0000-00FF".
        if (uid == 0)
            return null;
        var hex = uid.ToString("X16", System.Globalization.CultureInfo.InvariantCulture);
        return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..]}";
    }

    /// <summary>Product ID; 0 = not reported.</summary>
    public ushort ProductId { get; init; }

    /// <summary>Board name (8-byte field).</summary>
    public string BoardName { get; init; } = "";

    /// <summary>Serial-download support (capability bit 5).</summary>
    public bool SupportsFtp => (Capabilities & MavlinkPayloads.AutopilotVersion.CapabilityFtp) != 0;

    /// <summary>Parse <c>FPGA_FC_FIRMWARE_VERSION</c> (148) into the value bundle; else null.</summary>
    public static FcFirmwareVersion? FromFrame(MavlinkFrame frame)
    {
        if (frame.MessageId != MavlinkMessageIds.AutopilotVersion)
            return null;
        // The version is packed high byte first: 0x01020300 reads as 1.2.3, and the low byte is
        // ignored.
        var packedVersion = frame.ReadU32(MavlinkPayloads.AutopilotVersion.FlightSwVersion);
        return new FcFirmwareVersion(
            Major: (int)(packedVersion >>> 24 & 0xFF),
            Minor: (int)(packedVersion >>> 16 & 0xFF),
            Patch: (int)(packedVersion >>> 8 & 0xFF),
            Build: frame.ReadString(MavlinkPayloads.AutopilotVersion.FlightCustomVersion, MavlinkPayloads.AutopilotVersion.FlightCustomVersionLength))
        {
            Capabilities = frame.ReadU64(MavlinkPayloads.AutopilotVersion.Capabilities),
            Uid = frame.ReadU64(MavlinkPayloads.AutopilotVersion.Uid),
            ProductId = frame.ReadU16(MavlinkPayloads.AutopilotVersion.ProductId),
            BoardName = frame.ReadString(MavlinkPayloads.AutopilotVersion.OsCustomVersion, MavlinkPayloads.AutopilotVersion.OsCustomVersionLength),
        };
    }

    /// <summary>
    /// Decides whether the FC is an XFC-01. Uses <c>ProductId</c> when the FC
    /// reports 1 (false) or 2 (true); otherwise falls back to whether
    /// <c>ScaledImu2</c> has been received.
    /// </summary>
    public static bool IsXfc01(FcFirmwareVersion? version, bool receivedScaledImu2)
        => version?.ProductId switch
        {
            MavlinkPayloads.AutopilotVersion.ProductDock => false,
            MavlinkPayloads.AutopilotVersion.ProductXfc01 => true,
            _ => receivedScaledImu2,
        };
}

/*
 * Immutable records describing enrolled devices, the network adapters a client reports for wake
 * capability, per-account device listings, and the result of a wake request.
 */
namespace Norvaro.Shared.Sessions;

public sealed record DeviceEnrollmentInfo(
    Guid DeviceId,
    string DeviceName,
    string FixedCode,
    bool UnattendedEnabled);

public sealed record DeviceNetworkAdapterInfo(
    string MacAddress,
    string InterfaceName,
    string InterfaceType);

public sealed record ReportDeviceWakeCapabilityRequest(
    bool InstalledClient,
    IReadOnlyList<DeviceNetworkAdapterInfo> NetworkAdapters);

/// <summary>
/// Carries only a count of network adapters rather than the adapter list, alongside a
/// wake-readiness flag.
/// </summary>
public sealed record AccountDeviceSummary(
    Guid DeviceId,
    string DeviceName,
    string FixedCode,
    bool InstalledClient,
    bool WakeOnLanReady,
    int NetworkAdapterCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeenAt,
    DateTimeOffset? WakeCapabilityReportedAt);

public sealed record AccountDevicesResponse(
    IReadOnlyList<AccountDeviceSummary> Devices);

/// <summary>
/// Reports how many magic packets were sent, together with a free-text message.
/// </summary>
public sealed record WakeDeviceResponse(
    Guid DeviceId,
    string DeviceName,
    int MagicPacketsSent,
    DateTimeOffset RequestedAt,
    string Message);

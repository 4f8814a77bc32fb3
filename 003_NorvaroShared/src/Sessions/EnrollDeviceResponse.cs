/*
 * Record returning an enrolled device's id and name together with its FixedCode and DeviceSecret
 * strings.
 */
namespace Norvaro.Shared.Sessions;

public sealed record EnrollDeviceResponse(
    Guid DeviceId,
    string DeviceName,
    string FixedCode,
    string DeviceSecret);

/*
 * Single-field record carrying only the name of the device to enroll.
 */
namespace Norvaro.Shared.Sessions;

public sealed record EnrollDeviceRequest(
    string DeviceName);

/*
 * Declares the request record a client sends to open a session, with optional device credentials.
 */
namespace Norvaro.Shared.Sessions;

public sealed record CreateSessionRequest(
    string DeviceName,
    string ClientVersion,
    Guid? DeviceId = null,
    string? DeviceSecret = null);

namespace Norvaro.Shared.Sessions;

/// <summary>
/// The state of one access request, as the customer's decision and the technician's polling read it.
/// </summary>
public sealed record ConnectionRequestStatusResponse(
    Guid RequestId,
    ConnectionRequestStatus Status);

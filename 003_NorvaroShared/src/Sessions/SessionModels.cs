/*
 * Immutable records, compared by value, carrying data for creating a session, heartbeats,
 * technician access requests, listing pending requests and deciding on them.
 */
namespace Norvaro.Shared.Sessions;

public sealed record CreateSessionResponse(
    Guid SessionId,
    string PublicCode,
    string ClientToken,
    DateTimeOffset ExpiresAt,
    string? FixedCode = null,
    bool UnattendedEnabled = false);

/// <summary>
/// PendingRequests is only a count; the requests themselves come in the pending list response.
/// </summary>
public sealed record SessionHeartbeatResponse(DateTimeOffset ExpiresAt, int PendingRequests);

/// <summary>
/// The target session is named by its public code, not its Guid.
/// </summary>
public sealed record CreateAccessRequest(
    string PublicCode,
    string TechnicianName,
    RemoteConnectionMode Mode);

public sealed record CreateAccessResponse(
    Guid RequestId,
    string RequestToken,
    RemoteConnectionMode Mode,
    DateTimeOffset ExpiresAt,
    bool RequiresApproval = true);

public sealed record ConnectionRequestSummary(
    Guid RequestId,
    string TechnicianName,
    RemoteConnectionMode Mode,
    DateTimeOffset RequestedAt,
    bool PreAuthorized = false,
    string? ConnectionTicket = null);

public sealed record PendingConnectionRequestsResponse(
    IReadOnlyList<ConnectionRequestSummary> Requests);

/// <summary>
/// Holds only the verdict; which request it decides is not part of this record.
/// </summary>
public sealed record DecideConnectionRequest(bool Approved);

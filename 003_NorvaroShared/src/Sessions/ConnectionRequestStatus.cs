/*
 * Possible states of a remote connection request, beginning at Pending.
 */
namespace Norvaro.Shared.Sessions;

public enum ConnectionRequestStatus
{
    Pending,
    Approved,
    Rejected,
    Expired,
    Closed,
}

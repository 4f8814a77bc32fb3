/*
 * Positional record of an account's id, email, role and MFA flag; MfaEnabled defaults to false.
 */
namespace Norvaro.Shared.Sessions;

public sealed record AccountProfileResponse(
    Guid AccountId,
    string Email,
    string Role,
    bool MfaEnabled = false);

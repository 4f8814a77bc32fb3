/*
 * Immutable record pairing an account's id and email with a token and its expiry time.
 */
namespace Norvaro.Shared.Sessions;

public sealed record AccountSessionResponse(
    Guid AccountId,
    string Email,
    string AccountToken,
    DateTimeOffset ExpiresAt);

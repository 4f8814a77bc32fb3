/*
 * Login input of email and password; OneTimeCode is optional and is null when the caller leaves it
 * out.
 */
namespace Norvaro.Shared.Sessions;

public sealed record LoginAccountRequest(
    string Email,
    string Password,
    string? OneTimeCode = null);

/*
 * Record of the email and password used to register an account; neither field has a default.
 */
namespace Norvaro.Shared.Sessions;

public sealed record RegisterAccountRequest(
    string Email,
    string Password);

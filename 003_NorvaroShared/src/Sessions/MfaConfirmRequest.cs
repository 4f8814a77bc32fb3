/*
 * Record carrying the one code string submitted to confirm MFA.
 */
namespace Norvaro.Shared.Sessions;

public sealed record MfaConfirmRequest(
    string Code);

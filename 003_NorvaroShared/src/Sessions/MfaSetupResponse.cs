/*
 * Record holding the Secret string and ProvisioningUri string produced for MFA setup.
 */
namespace Norvaro.Shared.Sessions;

public sealed record MfaSetupResponse(
    string Secret,
    string ProvisioningUri);

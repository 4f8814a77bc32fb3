namespace Norvaro.Shared.Sessions;

/// <summary>
/// Body of every refused call: a snake_case code for callers to branch on and a message for the user.
/// </summary>
public sealed record ApiError(
    string Code,
    string Message);

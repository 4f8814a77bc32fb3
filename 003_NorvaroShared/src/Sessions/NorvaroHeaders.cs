/*
 * Header names for each credential kind. NorvaroApiClient sends all of them except
 * ConnectionTicket.
 */
namespace Norvaro.Shared.Sessions;

public static class NorvaroHeaders
{
    public const string ClientToken = "X-Norvaro-Client-Token";
    public const string RequestToken = "X-Norvaro-Request-Token";
    public const string ConnectionTicket = "X-Norvaro-Connection-Ticket";
    public const string AccountToken = "X-Norvaro-Account-Token";
    public const string DeviceSecret = "X-Norvaro-Device-Secret";
}

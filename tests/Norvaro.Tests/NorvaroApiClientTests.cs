/*
 * Drives NorvaroApiClient against a real HQ server hosted in the test process. HqServerFixture
 * starts the server once for the test class on a loopback port chosen by the system and exposes
 * the bound URL. Each test builds its own client for that URL. The tests walk the session and
 * access-request lifecycle, account login, device enrollment, wake and revocation, and the mapping
 * of non-API errors. AssertRefusedAsync requires that a call throws NorvaroApiException with a
 * given HTTP status and error code.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Norvaro.Server;
using Norvaro.Shared.Networking;
using Norvaro.Shared.Sessions;

namespace Norvaro.Tests;

/// <summary>The HQ server's stand-in, started once in this process on a free loopback port.</summary>
public sealed class HqServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the system pick a free port, so the real address is known only after the server
    /// starts.
    /// </summary>
    private readonly WebApplication _app = HqServer.Create(["--urls", "http://127.0.0.1:0"]);

    /// <summary>
    /// Only one URL is configured, so the first bound address is the server.
    /// </summary>
    public string Url => _app.Urls.First();

    public Task InitializeAsync() => _app.StartAsync();

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// The fixture is shared by every test in the class, but each test gets a new instance and
/// therefore a new client.
/// </summary>
public sealed class NorvaroApiClientTests(HqServerFixture server) : IClassFixture<HqServerFixture>, IDisposable
{
    private readonly NorvaroApiClient _api = new(server.Url);

    public void Dispose() => _api.Dispose();

    [Fact]
    public async Task CustomerApprovesTechnicianAndClosesTheSession()
    {
        // The session supplies the public code the technician side uses, plus the id and client
        // token the customer side uses.
        var session = await _api.CreateSessionAsync("PC-01", "1.0");
        var access = await _api.CreateAccessRequestAsync(session.PublicCode, "Ana", RemoteConnectionMode.Rdp);

        // The heartbeat counts one undecided request here and zero once it is approved.
        Assert.Equal(1, (await _api.HeartbeatAsync(session.SessionId, session.ClientToken)).PendingRequests);
        var pending = Assert.Single((await _api.GetPendingRequestsAsync(session.SessionId, session.ClientToken)).Requests);
        Assert.Equal((access.RequestId, "Ana", RemoteConnectionMode.Rdp), (pending.RequestId, pending.TechnicianName, pending.Mode));

        var decided = await _api.DecideRequestAsync(session.SessionId, access.RequestId, session.ClientToken, approved: true);
        Assert.Equal(ConnectionRequestStatus.Approved, decided.Status);
        // The technician side polls with the request token, which is separate from the client
        // token.
        Assert.Equal(ConnectionRequestStatus.Approved, (await _api.GetRequestStatusAsync(access.RequestId, access.RequestToken)).Status);
        Assert.Equal(0, (await _api.HeartbeatAsync(session.SessionId, session.ClientToken)).PendingRequests);

        await _api.CloseRemoteAccessAsync(session.SessionId, access.RequestId, session.ClientToken);
        Assert.Equal(ConnectionRequestStatus.Closed, (await _api.GetRequestStatusAsync(access.RequestId, access.RequestToken)).Status);
        // Closing an already closed session must not throw; afterwards the session is unknown and
        // the heartbeat gets 404.
        await _api.CloseSessionAsync(session.SessionId, session.ClientToken);
        await _api.CloseSessionAsync(session.SessionId, session.ClientToken);
        await AssertRefusedAsync(HttpStatusCode.NotFound, "session_not_found", () => _api.HeartbeatAsync(session.SessionId, session.ClientToken));
    }

    [Fact]
    public async Task AccountRegistersLogsOutAndLogsIn()
    {
        // A random GUID in "N" form keeps the address unique, because the server and its accounts
        // are shared across tests.
        var email = $"{Guid.NewGuid():N}@exemplo.com";
        var registered = await _api.RegisterAccountAsync(email, "senha-forte");

        Assert.Equal(email, (await _api.GetAccountProfileAsync(registered.AccountToken)).Email);
        await _api.LogoutAccountAsync(registered.AccountToken);
        // A second logout with a dead token must succeed, while reading the profile with it gets
        // 401.
        await _api.LogoutAccountAsync(registered.AccountToken);
        await AssertRefusedAsync(HttpStatusCode.Unauthorized, "invalid_account_token", () => _api.GetAccountProfileAsync(registered.AccountToken));

        // Login issues a new token that resolves to the same account id.
        var loggedIn = await _api.LoginAccountAsync(email, "senha-forte");
        Assert.Equal(registered.AccountId, (await _api.GetAccountProfileAsync(loggedIn.AccountToken)).AccountId);
        await AssertRefusedAsync(HttpStatusCode.Unauthorized, "invalid_credentials", () => _api.LoginAccountAsync(email, "errada"));
    }

    [Fact]
    public async Task EnrolledDeviceReportsAdaptersIsWokenAndRevoked()
    {
        // A fresh account means the device list contains only this device.
        var account = await _api.RegisterAccountAsync($"{Guid.NewGuid():N}@exemplo.com", "senha-forte");
        var device = await _api.EnrollDeviceAsync(account.AccountToken, "PC da recepção");

        Assert.True(MacAddressUtility.TryNormalize("00-1a-2b-3c-4d-5e", out var mac));
        // Reporting one Ethernet adapter makes the summary show an installed client, Wake-on-LAN
        // ready and one adapter.
        await _api.ReportDeviceWakeCapabilityAsync(device.DeviceId, device.DeviceSecret, true, [new(mac, "eth0", "Ethernet")]);
        var summary = Assert.Single((await _api.GetDevicesAsync(account.AccountToken)).Devices);
        Assert.Equal((device.DeviceId, true, true, 1), (summary.DeviceId, summary.InstalledClient, summary.WakeOnLanReady, summary.NetworkAdapterCount));
        // One reported adapter yields one magic packet.
        Assert.Equal(1, (await _api.WakeDeviceAsync(device.DeviceId, account.AccountToken)).MagicPacketsSent);

        // A session opened with device credentials inherits the device's fixed code.
        var session = await _api.CreateSessionAsync("PC da recepção", "1.0", device.DeviceId, device.DeviceSecret);
        Assert.Equal(device.FixedCode, session.FixedCode);

        await _api.RevokeDeviceAsync(device.DeviceId, device.DeviceSecret);
        // Revoking twice must not throw, and a revoked device drops out of the list.
        await _api.RevokeDeviceAsync(device.DeviceId, device.DeviceSecret);
        Assert.Empty((await _api.GetDevicesAsync(account.AccountToken)).Devices);
    }

    [Fact]
    public async Task ErrorWithoutApiErrorBodyBecomesServerError()
    {
        // The extra path segment sends requests outside the API routes, so the 404 carries no API
        // error body.
        using var api = new NorvaroApiClient(server.Url + "/fora-da-api");

        // Without an API error body, the client reports the error code "server_error" and puts the
        // status number in its message.
        var exception = await AssertRefusedAsync(HttpStatusCode.NotFound, "server_error", () => api.RegisterAccountAsync("a@b.c", "x"));

        Assert.Contains("404", exception.Message);
    }

    private static async Task<NorvaroApiException> AssertRefusedAsync(HttpStatusCode status, string code, Func<Task> call)
    {
        var exception = await Assert.ThrowsAsync<NorvaroApiException>(call);
        Assert.Equal((status, code), (exception.StatusCode, exception.ErrorCode));
        return exception;
    }
}

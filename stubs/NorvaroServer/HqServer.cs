// Stand-in for the NORVARO HQ server behind the v1 API: only the routes NorvaroApiClient calls, with
// its records as bodies. State lives in memory; no Wake-on-LAN packet is ever sent.
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Norvaro.Shared.Networking;
using Norvaro.Shared.Sessions;

namespace Norvaro.Server;

public static class HqServer
{
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan AccountTokenLifetime = TimeSpan.FromHours(12);

    /// <summary>Listens on http://127.0.0.1:5187, the client's own fallback, unless --urls says otherwise.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5187");
        builder.Services.ConfigureHttpJsonOptions(
            options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();
        var state = new State();
        MapSessions(app.MapGroup("api/v1/sessions"), state);
        MapAccessRequests(app.MapGroup("api/v1/access-requests"), state);
        MapAccounts(app.MapGroup("api/v1/accounts"), state);
        MapDevices(app.MapGroup("api/v1/devices"), state);
        return app;
    }

    private static void MapSessions(RouteGroupBuilder sessions, State state)
    {
        sessions.MapPost("", (CreateSessionRequest body) =>
        {
            lock (state.Gate)
            {
                Device? device = null;
                if (body.DeviceId is { } deviceId
                    && (!state.Devices.TryGetValue(deviceId, out device) || device.Secret != body.DeviceSecret))
                    return Error(401, "invalid_device", "Dispositivo ou segredo inválido.");
                if (device is not null)
                    device.LastSeenAt = DateTimeOffset.UtcNow;

                var session = new Session(Guid.NewGuid(), NewCode(), NewToken(), device?.FixedCode)
                {
                    ExpiresAt = DateTimeOffset.UtcNow + SessionLifetime,
                };
                state.Sessions[session.Id] = session;
                return Results.Ok(new CreateSessionResponse(
                    session.Id, session.PublicCode, session.ClientToken, session.ExpiresAt, session.FixedCode));
            }
        });

        sessions.MapPost("{id:guid}/heartbeat", (Guid id, HttpRequest http) => WithSession(state, id, http, session =>
        {
            session.ExpiresAt = DateTimeOffset.UtcNow + SessionLifetime;
            return Results.Ok(new SessionHeartbeatResponse(session.ExpiresAt, Pending(state, session).Count()));
        }));

        sessions.MapGet("{id:guid}/requests", (Guid id, HttpRequest http) => WithSession(state, id, http, session =>
            Results.Ok(new PendingConnectionRequestsResponse(Pending(state, session)
                .Select(request => new ConnectionRequestSummary(
                    request.Id, request.TechnicianName, request.Mode, request.RequestedAt))
                .ToList()))));

        sessions.MapPut("{id:guid}/requests/{requestId:guid}", (Guid id, Guid requestId, DecideConnectionRequest body, HttpRequest http) =>
            WithRequest(state, id, requestId, http, request =>
            {
                if (request.CurrentStatus != ConnectionRequestStatus.Pending)
                    return Error(409, "request_not_pending", "Esta solicitação já foi decidida ou expirou.");
                request.Status = body.Approved ? ConnectionRequestStatus.Approved : ConnectionRequestStatus.Rejected;
                return Results.Ok(new ConnectionRequestStatusResponse(request.Id, request.Status));
            }));

        sessions.MapDelete("{id:guid}/requests/{requestId:guid}/connection", (Guid id, Guid requestId, HttpRequest http) =>
            WithRequest(state, id, requestId, http, request =>
            {
                request.Status = ConnectionRequestStatus.Closed;
                return Results.NoContent();
            }));

        sessions.MapDelete("{id:guid}", (Guid id, HttpRequest http) => WithSession(state, id, http, session =>
        {
            state.Sessions.Remove(session.Id);
            return Results.NoContent();
        }));
    }

    private static void MapAccessRequests(RouteGroupBuilder accessRequests, State state)
    {
        accessRequests.MapPost("", (CreateAccessRequest body) =>
        {
            lock (state.Gate)
            {
                var session = state.Sessions.Values.FirstOrDefault(
                    candidate => candidate.PublicCode == body.PublicCode?.Trim() && candidate.ExpiresAt > DateTimeOffset.UtcNow);
                if (session is null)
                    return Error(404, "session_not_found", "Nenhuma sessão aberta com este código.");

                var now = DateTimeOffset.UtcNow;
                var request = new AccessRequest(Guid.NewGuid(), session.Id, NewToken(), body.TechnicianName, body.Mode, now, now + RequestLifetime);
                state.Requests[request.Id] = request;
                return Results.Ok(new CreateAccessResponse(request.Id, request.Token, request.Mode, request.ExpiresAt));
            }
        });

        accessRequests.MapGet("{id:guid}", (Guid id, HttpRequest http) =>
        {
            lock (state.Gate)
            {
                if (!state.Requests.TryGetValue(id, out var request))
                    return Error(404, "request_not_found", "Solicitação não encontrada.");
                if (http.Headers[NorvaroHeaders.RequestToken] != request.Token)
                    return Error(401, "invalid_request_token", "Credencial da solicitação inválida.");
                return Results.Ok(new ConnectionRequestStatusResponse(request.Id, request.CurrentStatus));
            }
        });
    }

    private static void MapAccounts(RouteGroupBuilder accounts, State state)
    {
        accounts.MapPost("register", (RegisterAccountRequest body) =>
        {
            lock (state.Gate)
            {
                var email = body.Email.Trim().ToLowerInvariant();
                if (state.Accounts.Any(account => account.Email == email))
                    return Error(409, "email_in_use", "Já existe uma conta com este e-mail.");

                var salt = RandomNumberGenerator.GetBytes(16);
                var account = new Account(Guid.NewGuid(), email, salt, Hash(body.Password, salt));
                state.Accounts.Add(account);
                return Results.Ok(SignIn(state, account));
            }
        });

        accounts.MapPost("login", (LoginAccountRequest body) =>
        {
            lock (state.Gate)
            {
                var email = body.Email.Trim().ToLowerInvariant();
                var account = state.Accounts.FirstOrDefault(candidate => candidate.Email == email);
                if (account is null || !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(body.Password, account.Salt)))
                    return Error(401, "invalid_credentials", "E-mail ou senha incorretos.");
                return Results.Ok(SignIn(state, account));
            }
        });

        accounts.MapGet("me", (HttpRequest http) => WithAccount(state, http, account =>
            Results.Ok(new AccountProfileResponse(account.Id, account.Email, "Technician"))));

        accounts.MapDelete("session", (HttpRequest http) => WithAccount(state, http, _ =>
        {
            state.AccountTokens.Remove(http.Headers[NorvaroHeaders.AccountToken].ToString());
            return Results.NoContent();
        }));
    }

    private static void MapDevices(RouteGroupBuilder devices, State state)
    {
        devices.MapPost("", (EnrollDeviceRequest body, HttpRequest http) => WithAccount(state, http, account =>
        {
            var device = new Device(Guid.NewGuid(), account.Id, body.DeviceName.Trim(), NewCode(), NewToken(), DateTimeOffset.UtcNow);
            state.Devices[device.Id] = device;
            return Results.Ok(new EnrollDeviceResponse(device.Id, device.Name, device.FixedCode, device.Secret));
        }));

        devices.MapGet("", (HttpRequest http) => WithAccount(state, http, account =>
            Results.Ok(new AccountDevicesResponse(state.Devices.Values
                .Where(device => device.AccountId == account.Id)
                .Select(device => new AccountDeviceSummary(
                    device.Id, device.Name, device.FixedCode, device.InstalledClient, device.MacAddresses.Count > 0,
                    device.MacAddresses.Count, device.CreatedAt, device.LastSeenAt, device.WakeCapabilityReportedAt))
                .ToList()))));

        devices.MapPut("{id:guid}/wake-capability", (Guid id, ReportDeviceWakeCapabilityRequest body, HttpRequest http) =>
            WithDevice(state, id, http, device =>
            {
                var macAddresses = new List<string>();
                foreach (var adapter in body.NetworkAdapters)
                {
                    if (!MacAddressUtility.TryNormalize(adapter.MacAddress, out var normalized))
                        return Error(400, "invalid_mac_address", $"Endereço MAC inválido: {adapter.MacAddress}.");
                    macAddresses.Add(normalized);
                }

                device.InstalledClient = body.InstalledClient;
                device.MacAddresses = macAddresses;
                device.WakeCapabilityReportedAt = device.LastSeenAt = DateTimeOffset.UtcNow;
                return Results.NoContent();
            }));

        devices.MapPost("{id:guid}/wake", (Guid id, HttpRequest http) => WithAccount(state, http, account =>
        {
            if (!state.Devices.TryGetValue(id, out var device) || device.AccountId != account.Id)
                return Error(404, "device_not_found", "Dispositivo não encontrado.");
            if (device.MacAddresses.Count == 0)
                return Error(409, "wake_not_ready", "O dispositivo ainda não informou adaptadores para Wake-on-LAN.");
            return Results.Ok(new WakeDeviceResponse(
                device.Id, device.Name, device.MacAddresses.Count, DateTimeOffset.UtcNow,
                $"Sinal de despertar registrado para {device.MacAddresses.Count} adaptador(es)."));
        }));

        devices.MapDelete("{id:guid}", (Guid id, HttpRequest http) => WithDevice(state, id, http, device =>
        {
            state.Devices.Remove(device.Id);
            return Results.NoContent();
        }));
    }

    private static IResult WithSession(State state, Guid id, HttpRequest http, Func<Session, IResult> action)
    {
        lock (state.Gate)
        {
            if (!state.Sessions.TryGetValue(id, out var session) || session.ExpiresAt <= DateTimeOffset.UtcNow)
                return Error(404, "session_not_found", "Sessão não encontrada ou expirada.");
            if (http.Headers[NorvaroHeaders.ClientToken] != session.ClientToken)
                return Error(401, "invalid_client_token", "Credencial da sessão inválida.");
            return action(session);
        }
    }

    private static IResult WithRequest(State state, Guid sessionId, Guid requestId, HttpRequest http, Func<AccessRequest, IResult> action)
        => WithSession(state, sessionId, http, session =>
            state.Requests.TryGetValue(requestId, out var request) && request.SessionId == session.Id
                ? action(request)
                : Error(404, "request_not_found", "Solicitação não encontrada."));

    private static IResult WithAccount(State state, HttpRequest http, Func<Account, IResult> action)
    {
        lock (state.Gate)
        {
            if (!state.AccountTokens.TryGetValue(http.Headers[NorvaroHeaders.AccountToken].ToString(), out var token)
                || token.ExpiresAt <= DateTimeOffset.UtcNow)
                return Error(401, "invalid_account_token", "Sessão da conta inválida ou expirada.");
            return action(token.Account);
        }
    }

    private static IResult WithDevice(State state, Guid id, HttpRequest http, Func<Device, IResult> action)
    {
        lock (state.Gate)
        {
            if (!state.Devices.TryGetValue(id, out var device))
                return Error(404, "device_not_found", "Dispositivo não encontrado.");
            if (http.Headers[NorvaroHeaders.DeviceSecret] != device.Secret)
                return Error(401, "invalid_device", "Dispositivo ou segredo inválido.");
            return action(device);
        }
    }

    private static IEnumerable<AccessRequest> Pending(State state, Session session)
        => state.Requests.Values.Where(request =>
            request.SessionId == session.Id && request.CurrentStatus == ConnectionRequestStatus.Pending);

    private static AccountSessionResponse SignIn(State state, Account account)
    {
        var token = new AccountToken(account, DateTimeOffset.UtcNow + AccountTokenLifetime);
        var value = NewToken();
        state.AccountTokens[value] = token;
        return new AccountSessionResponse(account.Id, account.Email, value, token.ExpiresAt);
    }

    private static IResult Error(int statusCode, string code, string message)
        => Results.Json(new ApiError(code, message), statusCode: statusCode);

    private static byte[] Hash(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    private static string NewCode() => RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();

    private sealed class State
    {
        public Lock Gate { get; } = new();
        public Dictionary<Guid, Session> Sessions { get; } = [];
        public Dictionary<Guid, AccessRequest> Requests { get; } = [];
        public List<Account> Accounts { get; } = [];
        public Dictionary<string, AccountToken> AccountTokens { get; } = [];
        public Dictionary<Guid, Device> Devices { get; } = [];
    }

    private sealed record Session(Guid Id, string PublicCode, string ClientToken, string? FixedCode)
    {
        public DateTimeOffset ExpiresAt { get; set; }
    }

    private sealed record AccessRequest(
        Guid Id, Guid SessionId, string Token, string TechnicianName, RemoteConnectionMode Mode,
        DateTimeOffset RequestedAt, DateTimeOffset ExpiresAt)
    {
        public ConnectionRequestStatus Status { get; set; }

        /// <summary>A request nobody decided reads Expired once its time is up.</summary>
        public ConnectionRequestStatus CurrentStatus =>
            Status == ConnectionRequestStatus.Pending && ExpiresAt <= DateTimeOffset.UtcNow
                ? ConnectionRequestStatus.Expired
                : Status;
    }

    private sealed record Account(Guid Id, string Email, byte[] Salt, byte[] PasswordHash);

    private sealed record AccountToken(Account Account, DateTimeOffset ExpiresAt);

    private sealed record Device(Guid Id, Guid AccountId, string Name, string FixedCode, string Secret, DateTimeOffset CreatedAt)
    {
        public bool InstalledClient { get; set; }
        public List<string> MacAddresses { get; set; } = [];
        public DateTimeOffset? LastSeenAt { get; set; }
        public DateTimeOffset? WakeCapabilityReportedAt { get; set; }
    }
}

/*
 * Each API method builds the request for one server route and, on most routes, attaches the
 * matching credential header: client token, request token, account token or device secret. It
 * sends the request through the single HttpClient. Calls that return a body go through ReadAsync,
 * which deserializes JSON or throws the exception built by CreateExceptionAsync. Calls with no
 * body check the status themselves, and several treat 404 or 401 as success so that repeated
 * close, revoke or logout calls complete quietly. The instance owns the HttpClient and must be
 * disposed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Norvaro.Shared.Sessions;

namespace Norvaro.Shared.Networking;

/// <summary>
/// Thin wrapper over one HttpClient for the server's v1 API. Every call with a response body throws
/// NorvaroApiException on a non-success status.
/// </summary>
public sealed class NorvaroApiClient : IDisposable
{
    /// <summary>
    /// One instance is shared by every call. Web defaults give camelCase property names and
    /// case-insensitive reading, and the enum converter writes values such as RemoteConnectionMode
    /// as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    private readonly HttpClient _httpClient;

    public NorvaroApiClient(string serverUrl)
    {
        var normalizedServerUrl = serverUrl.Trim().TrimEnd('/') + "/";

        // When the 10-second timeout expires, HttpClient throws TaskCanceledException, not
        // NorvaroApiException, so callers must handle both.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(normalizedServerUrl, UriKind.Absolute),

            // Evita processos presos aguardando um TCP localhost indisponível.
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    /// <summary>
    /// The constructor always sets BaseAddress, and its value ends with a slash.
    /// </summary>
    public Uri ServerAddress => _httpClient.BaseAddress!;

    /// <summary>
    /// This route takes no credential header. A device that is already enrolled identifies itself
    /// through the optional deviceId and deviceSecret in the body.
    /// </summary>
    public async Task<CreateSessionResponse> CreateSessionAsync(
        string deviceName,
        string clientVersion,
        Guid? deviceId = null,
        string? deviceSecret = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/v1/sessions",
            new CreateSessionRequest(deviceName, clientVersion, deviceId, deviceSecret),
            JsonOptions,
            cancellationToken);

        return await ReadAsync<CreateSessionResponse>(response, cancellationToken);
    }

    public async Task<SessionHeartbeatResponse> HeartbeatAsync(
        Guid sessionId,
        string clientToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/v1/sessions/{sessionId}/heartbeat");
        // TryAddWithoutValidation skips header format checks, and its result is not examined.
        // Every later credential header in this class follows the same pattern.
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.ClientToken, clientToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<SessionHeartbeatResponse>(response, cancellationToken);
    }

    public async Task<PendingConnectionRequestsResponse> GetPendingRequestsAsync(
        Guid sessionId,
        string clientToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/v1/sessions/{sessionId}/requests");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.ClientToken, clientToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<PendingConnectionRequestsResponse>(response, cancellationToken);
    }

    public async Task<ConnectionRequestStatusResponse> DecideRequestAsync(
        Guid sessionId,
        Guid requestId,
        string clientToken,
        bool approved,
        CancellationToken cancellationToken = default)
    {
        // The approval flag travels in a JSON body built with the shared options, while the client
        // token stays in a header.
        using var request = new HttpRequestMessage(
            HttpMethod.Put,
            $"api/v1/sessions/{sessionId}/requests/{requestId}")
        {
            Content = JsonContent.Create(new DecideConnectionRequest(approved), options: JsonOptions),
        };
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.ClientToken, clientToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<ConnectionRequestStatusResponse>(response, cancellationToken);
    }

    public async Task CloseSessionAsync(
        Guid sessionId,
        string clientToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/v1/sessions/{sessionId}");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.ClientToken, clientToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 404 does not throw, so closing a session the server no longer has completes normally.
        // Any other failure status throws.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }
    }

    public async Task CloseRemoteAccessAsync(
        Guid sessionId,
        Guid requestId,
        string clientToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Delete,
            $"api/v1/sessions/{sessionId}/requests/{requestId}/connection");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.ClientToken, clientToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Same rule as CloseSessionAsync: a 404 for an already-closed connection is not an error.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }
    }

    public async Task<CreateAccessResponse> CreateAccessRequestAsync(
        string publicCode,
        string technicianName,
        RemoteConnectionMode mode,
        string? accountToken = null,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/access-requests")
        {
            Content = JsonContent.Create(
                new CreateAccessRequest(publicCode, technicianName, mode),
                options: JsonOptions),
        };

        // The account token is optional here. It is added only when it is non-blank, so an
        // anonymous request sends no empty header.
        if (!string.IsNullOrWhiteSpace(accountToken))
        {
            request.Headers.TryAddWithoutValidation(NorvaroHeaders.AccountToken, accountToken);
        }

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<CreateAccessResponse>(response, cancellationToken);
    }

    public async Task<AccountSessionResponse> RegisterAccountAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/v1/accounts/register",
            new RegisterAccountRequest(email, password),
            JsonOptions,
            cancellationToken);

        return await ReadAsync<AccountSessionResponse>(response, cancellationToken);
    }

    public async Task<AccountProfileResponse> GetAccountProfileAsync(
        string accountToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/accounts/me");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.AccountToken, accountToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<AccountProfileResponse>(response, cancellationToken);
    }

    public async Task<AccountSessionResponse> LoginAccountAsync(
        string email,
        string password,
        string? oneTimeCode = null,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/v1/accounts/login",
            new LoginAccountRequest(email, password, oneTimeCode),
            JsonOptions,
            cancellationToken);

        return await ReadAsync<AccountSessionResponse>(response, cancellationToken);
    }

    public async Task LogoutAccountAsync(
        string accountToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, "api/v1/accounts/session");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.AccountToken, accountToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 401 does not throw, so logging out with a token the server already rejects completes
        // quietly.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }
    }

    public async Task<EnrollDeviceResponse> EnrollDeviceAsync(
        string accountToken,
        string deviceName,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/devices")
        {
            Content = JsonContent.Create(new EnrollDeviceRequest(deviceName), options: JsonOptions),
        };
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.AccountToken, accountToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<EnrollDeviceResponse>(response, cancellationToken);
    }

    public async Task<AccountDevicesResponse> GetDevicesAsync(
        string accountToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/devices");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.AccountToken, accountToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<AccountDevicesResponse>(response, cancellationToken);
    }

    /// <summary>
    /// The device authenticates with its secret rather than an account token.
    /// </summary>
    public async Task ReportDeviceWakeCapabilityAsync(
        Guid deviceId,
        string deviceSecret,
        bool installedClient,
        IReadOnlyList<DeviceNetworkAdapterInfo> networkAdapters,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"api/v1/devices/{deviceId}/wake-capability")
        {
            Content = JsonContent.Create(
                new ReportDeviceWakeCapabilityRequest(installedClient, networkAdapters),
                options: JsonOptions),
        };
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.DeviceSecret, deviceSecret);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // Unlike RevokeDeviceAsync, any failure status here throws, 404 included.
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }
    }

    public async Task<WakeDeviceResponse> WakeDeviceAsync(
        Guid deviceId,
        string accountToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"api/v1/devices/{deviceId}/wake");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.AccountToken, accountToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<WakeDeviceResponse>(response, cancellationToken);
    }

    public async Task RevokeDeviceAsync(
        Guid deviceId,
        string deviceSecret,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"api/v1/devices/{deviceId}");
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.DeviceSecret, deviceSecret);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // A 404 counts as success, so revoking a device that is already gone does not throw.
        if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }
    }

    public async Task<ConnectionRequestStatusResponse> GetRequestStatusAsync(
        Guid requestId,
        string requestToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"api/v1/access-requests/{requestId}");
        // This route uses the request token from the access-request response, not an account or
        // client token.
        request.Headers.TryAddWithoutValidation(NorvaroHeaders.RequestToken, requestToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadAsync<ConnectionRequestStatusResponse>(response, cancellationToken);
    }

    /// <summary>
    /// After disposal, any further call fails with ObjectDisposedException from the HttpClient.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();

    /// <summary>
    /// The status is checked before the body is read, so error payloads are never parsed as T. A
    /// literal JSON null becomes InvalidOperationException, while malformed JSON surfaces as
    /// JsonException.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateExceptionAsync(response, cancellationToken);
        }

        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("O servidor retornou uma resposta vazia.");
    }

    /// <summary>
    /// This reads the ApiError body when one is present and falls back field by field. For example,
    /// a 502 with an HTML body raises JsonException, which is caught, giving code "server_error"
    /// and the message "O servidor respondeu com o status 502."
    /// </summary>
    private static async Task<NorvaroApiException> CreateExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        ApiError? error = null;

        try
        {
            error = await response.Content.ReadFromJsonAsync<ApiError>(JsonOptions, cancellationToken);
        }
        catch (JsonException)
        {
            // Respostas de falha inesperadas podem não possuir o contrato ApiError.
        }

        return new NorvaroApiException(
            response.StatusCode,
            error?.Code ?? "server_error",
            error?.Message ?? $"O servidor respondeu com o status {(int)response.StatusCode}.");
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}

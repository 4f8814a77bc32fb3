/*
 * Picks the server URL the app connects to and stores the user's own choice. ResolveServerUrl
 * walks the sources in priority order and passes each candidate through TryNormalize. An empty or
 * invalid value at one level therefore falls through to the next level instead of failing.
 * SaveUserServerUrl writes to the per-user file, which is the first settings file ResolveServerUrl
 * checks.
 */
using System.Reflection;
using System.Text.Json;

namespace Norvaro.Shared.Networking;

/// <summary>
/// Resolve o endpoint HQ em um único lugar.
///
/// Prioridade: argumento de linha de comando, variável de ambiente, configuração
/// salva pelo usuário e, por fim, o valor opcional de build. O padrão
/// continua sendo o loopback local.
/// </summary>
public static class NorvaroEndpointConfiguration
{
    private const string FallbackServerUrl = "http://127.0.0.1:5187";
    private const string SettingsFileName = "norvaro.settings.json";

    /// <summary>
    /// Computed once, when the type is first used, so changes to the assembly metadata take effect
    /// only after a restart.
    /// </summary>
    public static string DefaultServerUrl { get; } = ReadBuildDefaultServerUrl();

    public static string ResolveServerUrl(bool allowUserOverride = true)
    {
        if (TryNormalize(ReadCommandLineUrl(Environment.GetCommandLineArgs()), out var commandLineUrl))
        {
            return commandLineUrl;
        }

        if (TryNormalize(Environment.GetEnvironmentVariable("NORVARO_SERVER_URL"), out var environmentUrl))
        {
            return environmentUrl;
        }

        // Passing false skips both settings files and leaves only the command line, the
        // environment variable and the build default.
        if (allowUserOverride)
        {
            foreach (var settingsPath in GetSettingsPaths())
            {
                var settingsUrl = ReadSettingsFile(settingsPath);
                if (TryNormalize(settingsUrl, out var normalizedSettingsUrl))
                {
                    return normalizedSettingsUrl;
                }
            }
        }

        return DefaultServerUrl;
    }

    public static string SaveUserServerUrl(string serverUrl)
    {
        if (!TryNormalize(serverUrl, out var normalizedUrl))
        {
            throw new ArgumentException(
                "Informe um endereço HTTP ou HTTPS válido, por exemplo http://192.168.1.10:5187.",
                nameof(serverUrl));
        }

        var settingsPath = GetUserSettingsPath();
        // CreateDirectory succeeds when the folder already exists. The directory name is never
        // null because the path is built by Path.Combine.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);

        var json = JsonSerializer.Serialize(
            new EndpointSettings(normalizedUrl),
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(settingsPath, json);
        return normalizedUrl;
    }

    public static string GetUserSettingsPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elnebex Info",
            "NORVARO",
            SettingsFileName);

    private static IEnumerable<string> GetSettingsPaths()
    {
        yield return GetUserSettingsPath();

        // Mantido apenas como compatibilidade para a primeira versão experimental.
        yield return Path.Combine(AppContext.BaseDirectory, SettingsFileName);
    }

    private static string? ReadCommandLineUrl(IReadOnlyList<string> arguments)
    {
        // Starts at 1 because element 0 of GetCommandLineArgs is the program itself. The first
        // match wins, so in "--server a --server=b" the value "a" is used.
        for (var index = 1; index < arguments.Count; index++)
        {
            var argument = arguments[index];
            if (argument.StartsWith("--server=", StringComparison.OrdinalIgnoreCase))
            {
                // "--server=" with nothing after it yields an empty string, which TryNormalize
                // rejects. A bare "--server" as the last argument is skipped.
                return argument["--server=".Length..];
            }

            if (argument.Equals("--server", StringComparison.OrdinalIgnoreCase)
                && index + 1 < arguments.Count)
            {
                return arguments[index + 1];
            }
        }

        return null;
    }

    private static string? ReadSettingsFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            // Invalid JSON or a missing serverUrl property yields null, so the caller moves on to
            // the next source.
            return JsonSerializer.Deserialize<EndpointSettings>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.ServerUrl;
        }
        catch (JsonException)
        {
            // O arquivo não pode derrubar a inicialização de um dispositivo monitorado.
            return null;
        }
    }

    private static bool TryNormalize(string? value, out string normalizedUrl)
    {
        normalizedUrl = string.Empty;

        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        normalizedUrl = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        return true;
    }

    private static string ReadBuildDefaultServerUrl()
    {
        // Reads the AssemblyMetadata entry keyed "NorvaroDefaultServerUrl". When it is absent or
        // invalid, the loopback fallback is used.
        var configuredValue = typeof(NorvaroEndpointConfiguration).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "NorvaroDefaultServerUrl")
            ?.Value;

        return TryNormalize(configuredValue, out var normalizedUrl)
            ? normalizedUrl
            : FallbackServerUrl;
    }

    private sealed record EndpointSettings(string ServerUrl);
}

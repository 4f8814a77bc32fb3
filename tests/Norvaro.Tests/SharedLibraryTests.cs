/*
 * Unit tests for shared helpers: MAC address normalization, server URL resolution, the local
 * session archive and the remote-control protocol. Tests that change HOME, XDG_DATA_HOME or
 * NORVARO_SERVER_URL use TemporaryHome and join the "Environment" collection, whose definition
 * disables parallel execution. The MAC and protocol tests touch no process-wide state and stay
 * outside it.
 */
using System.Text.Json;
using Norvaro.Shared.Networking;
using Norvaro.Shared.Sessions;

namespace Norvaro.Tests;

public sealed class MacAddressUtilityTests
{
    [Fact]
    public void SeparatorFormsNormalizeToTwelveUppercaseDigits()
    {
        // Dash, dotted, colon and mixed groupings in any letter case all reduce to the same twelve
        // uppercase hex digits.
        foreach (var form in new[] { "00-1a-2b-3c-4d-5e", "001A.2B3C.4D5E", "00:1A:2B:3C:4D:5E", "001a2b:3c4d5e" })
        {
            Assert.True(MacAddressUtility.TryNormalize(form, out var normalized), form);
            Assert.Equal("001A2B3C4D5E", normalized);
        }
    }

    [Fact]
    public void NullBroadcastMulticastAndMalformedAddressesAreRefused()
    {
        // These inputs must all be rejected: an all-zero address, broadcast, an address with the
        // multicast bit set in the first octet, five or seven octets, a non-hex digit, whitespace
        // and null.
        foreach (var value in new[]
                 {
                     "00:00:00:00:00:00", "FF-FF-FF-FF-FF-FF", "01:00:5E:00:00:01",
                     "00:11:22:33:44", "00:11:22:33:44:55:66", "00:11:22:33:44:GG", " ", null,
                 })
        {
            Assert.False(MacAddressUtility.TryNormalize(value, out var normalized), value);
            // On failure the out value is an empty string, not null.
            Assert.Equal(string.Empty, normalized);
        }
    }

    [Fact]
    public void ToDisplayPutsTheColonsBack()
        => Assert.Equal("00:1A:2B:3C:4D:5E", MacAddressUtility.ToDisplay("001A2B3C4D5E"));
}

/// <summary>
/// Tests here change process-wide environment variables, so this collection must not run alongside
/// other tests.
/// </summary>
[Collection("Environment")]
public sealed class NorvaroEndpointConfigurationTests
{
    [Fact]
    public void SavedUrlIsWrittenNormalizedAndThenResolved()
    {
        using var home = new TemporaryHome();

        // Saving trims the whitespace and drops the path, keeping scheme, host and port, and
        // returns the stored value.
        Assert.Equal("http://127.0.0.1:6000", NorvaroEndpointConfiguration.SaveUserServerUrl(" http://127.0.0.1:6000/painel "));

        Assert.StartsWith(home.Path, NorvaroEndpointConfiguration.GetUserSettingsPath());
        Assert.True(File.Exists(NorvaroEndpointConfiguration.GetUserSettingsPath()));
        Assert.Equal("http://127.0.0.1:6000", NorvaroEndpointConfiguration.ResolveServerUrl());
        // With the user override disabled, the saved file is ignored and the built-in default is
        // returned.
        Assert.Equal(NorvaroEndpointConfiguration.DefaultServerUrl, NorvaroEndpointConfiguration.ResolveServerUrl(allowUserOverride: false));
    }

    [Fact]
    public void EnvironmentWinsOverTheSavedFileUnlessItIsInvalid()
    {
        using var home = new TemporaryHome();
        NorvaroEndpointConfiguration.SaveUserServerUrl("http://127.0.0.1:6000");

        Environment.SetEnvironmentVariable("NORVARO_SERVER_URL", "https://hq.example:8443/api?x=1");
        // The environment value wins over the saved file, reduced to scheme, host and port without
        // path or query.
        Assert.Equal("https://hq.example:8443", NorvaroEndpointConfiguration.ResolveServerUrl());

        Environment.SetEnvironmentVariable("NORVARO_SERVER_URL", "ftp://hq.example");
        // An ftp URL is not accepted, so resolution falls back to the saved file rather than the
        // default.
        Assert.Equal("http://127.0.0.1:6000", NorvaroEndpointConfiguration.ResolveServerUrl());
    }

    [Fact]
    public void InvalidUrlIsNotSaved()
    {
        using var home = new TemporaryHome();

        Assert.Throws<ArgumentException>(() => NorvaroEndpointConfiguration.SaveUserServerUrl("not a url"));
        // A rejected URL must not create the settings file.
        Assert.False(File.Exists(NorvaroEndpointConfiguration.GetUserSettingsPath()));
    }
}

[Collection("Environment")]
public sealed class LocalSessionArchiveTests
{
    [Fact]
    public void NewArchiveWritesHeaderMetadataAndChatLines()
    {
        using var home = new TemporaryHome();
        var requestId = Guid.NewGuid();

        // TryCreate returns null on failure; here it must succeed, and the using block disposes
        // the archive before the transcript is read.
        using (var archive = LocalSessionArchive.TryCreate(requestId, "Cliente", "PC-01", "Ana")!)
        {
            Assert.StartsWith(Path.Combine(home.Path, "Documents", "NORVARO", "Atendimentos"), archive.DirectoryPath);
            using var metadata = JsonDocument.Parse(File.ReadAllText(archive.MetadataPath));
            Assert.Equal(requestId, metadata.RootElement.GetProperty("requestId").GetGuid());
            // completedAt stays null until Complete is called.
            Assert.Equal(JsonValueKind.Null, metadata.RootElement.GetProperty("completedAt").ValueKind);

            // The line break is written as " ↵ " so each message stays on one transcript line.
            archive.AppendChat("Ana", "olá\nmundo", DateTimeOffset.Now, sentLocally: false);
            // A whitespace-only message is not written, which is why no "(enviada)" line appears.
            archive.AppendChat("PC-01", "   ", DateTimeOffset.Now, sentLocally: true);
        }

        // Single() also asserts that exactly one chat.txt exists under the temporary home.
        var lines = File.ReadAllLines(Directory.GetFiles(home.Path, "chat.txt", SearchOption.AllDirectories).Single());
        Assert.Equal("NORVARO · Histórico local da sessão", lines[0]);
        Assert.Contains($"Identificador: {requestId}", lines);
        Assert.Contains("Este computador: PC-01 (Cliente)", lines);
        Assert.Single(lines, line => line.EndsWith("] Ana (recebida): olá ↵ mundo"));
        Assert.DoesNotContain(lines, line => line.Contains("(enviada)"));
    }

    [Fact]
    public void RecordingsAreListedOnceAndCompleteClosesTheArchive()
    {
        using var home = new TemporaryHome();
        // The empty machine name is replaced by Environment.MachineName, as the header check below
        // shows.
        var archive = LocalSessionArchive.TryCreate(Guid.NewGuid(), "Técnico", "", "PC-02")!;

        archive.RegisterRecording("/videos/Sessao.mp4");
        // The path differs only in letter case, so it is not added again and the first spelling is
        // kept.
        archive.RegisterRecording("/VIDEOS/sessao.MP4");
        // Completing writes completedAt and an end line with the reason, and later chat lines and
        // recordings are ignored.
        archive.Complete("Atendimento concluído");
        archive.AppendChat("Ana", "depois do fim", DateTimeOffset.Now, sentLocally: true);
        archive.RegisterRecording("/videos/outra.mp4");

        using var metadata = JsonDocument.Parse(File.ReadAllText(archive.MetadataPath));
        Assert.Equal(["/videos/Sessao.mp4"], metadata.RootElement.GetProperty("recordings").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal(JsonValueKind.String, metadata.RootElement.GetProperty("completedAt").ValueKind);
        var transcript = File.ReadAllText(archive.TranscriptPath);
        Assert.Contains("Fim: ", transcript);
        Assert.Contains("· Atendimento concluído", transcript);
        Assert.DoesNotContain("depois do fim", transcript);
        Assert.Contains($"Este computador: {Environment.MachineName} (Técnico)", transcript);
    }
}

public sealed class RemoteControlProtocolTests
{
    [Fact]
    public void SocketUriFollowsTheServerScheme()
    {
        var requestId = Guid.NewGuid();

        // http maps to ws and https to wss, with the request id in the path and the role in
        // lowercase as a query value.
        Assert.Equal(
            new Uri($"ws://127.0.0.1:5187/api/v1/remote/{requestId}?role=client"),
            RemoteControlProtocol.CreateSocketUri(new Uri("http://127.0.0.1:5187"), requestId, RemotePeerRole.Client));
        Assert.Equal(
            new Uri($"wss://hq.example/api/v1/remote/{requestId}?role=technician"),
            RemoteControlProtocol.CreateSocketUri(new Uri("https://hq.example"), requestId, RemotePeerRole.Technician));
    }

    [Fact]
    public void ChannelMessageRoundTripsWithEnumNames()
    {
        var message = new RemoteChannelMessage(
            RemoteChannelMessageKind.Input,
            new RemoteInputMessage(RemoteInputKind.MouseDown, 0.25, 0.75, RemoteMouseButton.Right));

        // Per the assertions, JsonOptions writes enum values by name and property names in
        // camelCase, and reading the text back gives an equal message.
        var json = JsonSerializer.Serialize(message, RemoteControlProtocol.JsonOptions);

        Assert.Contains("\"kind\":\"Input\"", json);
        Assert.Contains("\"button\":\"Right\"", json);
        Assert.Equal(message, JsonSerializer.Deserialize<RemoteChannelMessage>(json, RemoteControlProtocol.JsonOptions));
    }
}

/*
 * Keeps a local record of one session and defines the remote-control wire types.
 * LocalSessionArchive makes a session folder under the first candidate root that accepts it, then
 * writes a transcript header and an initial sessao.json. Chat lines, system events and recording
 * paths are appended under one lock until Complete writes the footer and final metadata and closes
 * the writer. Dispose only calls Complete. The message records and RemoteControlProtocol hold the
 * channel payloads, the shared JSON settings and the WebSocket address.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norvaro.Shared.Sessions;

/// <summary>
/// Writes a complete local transcript and audit metadata for one operator/customer session.
/// The archive exists even when no chat arrives; it never contains incoming screen images.
/// </summary>
public sealed class LocalSessionArchive : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and indentation keeps
    /// sessao.json readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Opened once in the constructor and held until Complete; AutoFlush puts each line on disk at
    /// once, and FileShare.Read lets other processes read chat.txt while the session is running.
    /// </summary>
    private readonly StreamWriter _transcript;
    /// <summary>
    /// Guards the writer, the recordings list, the metadata file and the _completed flag, so
    /// concurrent callers never interleave partial lines.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly DateTimeOffset _startedAt = DateTimeOffset.Now;
    /// <summary>
    /// Recording paths in the order they were registered; copied to an array each time metadata is
    /// written.
    /// </summary>
    private readonly List<string> _recordings = [];
    /// <summary>
    /// Set only by Complete; once true, every append method and any later Complete call returns
    /// without writing.
    /// </summary>
    private bool _completed;

    private LocalSessionArchive(
        string directoryPath,
        Guid requestId,
        string localRole,
        string localName,
        string remoteName)
    {
        DirectoryPath = directoryPath;
        RequestId = requestId;
        LocalRole = localRole;
        LocalName = localName;
        RemoteName = remoteName;
        TranscriptPath = Path.Combine(directoryPath, "chat.txt");
        MetadataPath = Path.Combine(directoryPath, "sessao.json");
        // IOException or UnauthorizedAccessException from here, from the FileStream or from the
        // header writes reaches TryCreate, which then tries the next root.
        Directory.CreateDirectory(directoryPath);

        // FileMode.Create overwrites an existing chat.txt in the same folder.
        _transcript = new StreamWriter(
            new FileStream(TranscriptPath, FileMode.Create, FileAccess.Write, FileShare.Read),
            new UTF8Encoding(false))
        {
            AutoFlush = true
        };
        try
        {
            _transcript.WriteLine("NORVARO · Histórico local da sessão");
            _transcript.WriteLine($"Início: {_startedAt:dd/MM/yyyy HH:mm:ss zzz}");
            _transcript.WriteLine($"Identificador: {requestId}");
            _transcript.WriteLine($"Este computador: {localName} ({localRole})");
            _transcript.WriteLine($"Participante remoto: {remoteName}");
            _transcript.WriteLine();
            // Writing metadata now, with a null completion time, makes the archive exist from the
            // start even if nothing else is ever appended.
            WriteMetadata(null);
        }
        catch
        {
            // TryCreate moves on to the next root, so the transcript must not stay open and locked.
            _transcript.Dispose();
            // Rethrowing keeps the original exception type, so TryCreate's filter can still match
            // it.
            throw;
        }
    }

    public Guid RequestId { get; }
    public string LocalRole { get; }
    public string LocalName { get; }
    public string RemoteName { get; }
    public string DirectoryPath { get; }
    public string TranscriptPath { get; }
    public string MetadataPath { get; }

    /// <summary>
    /// Returns null when every root fails with an IO or access error; other exception types
    /// propagate to the caller.
    /// </summary>
    public static LocalSessionArchive? TryCreate(
        Guid requestId,
        string localRole,
        string localName,
        string remoteName)
    {
        // A timestamp to the second followed by the request id as 32 hex digits without hyphens;
        // it is computed once so every root tried gets the same folder name.
        var folderName = $"{DateTime.Now:yyyyMMdd-HHmmss}-{requestId:N}";
        foreach (var root in CandidateRoots())
        {
            try
            {
                // Blank names are replaced by fallback labels, and the machine name stands in for
                // a blank local name.
                return new LocalSessionArchive(
                    Path.Combine(root, folderName),
                    requestId,
                    Normalize(localRole, "Participante"),
                    Normalize(localName, Environment.MachineName),
                    Normalize(remoteName, "Participante remoto"));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Try the next location for restricted or portable-user environments.
            }
        }

        return null;
    }

    public void AppendChat(string sender, string message, DateTimeOffset sentAt, bool sentLocally)
    {
        // Blank messages are dropped before the lock is taken.
        if (string.IsNullOrWhiteSpace(message)) return;

        lock (_gate)
        {
            // After Complete the writer is disposed, so this check keeps late messages from
            // writing to a closed stream.
            if (_completed) return;
            try
            {
                var direction = sentLocally ? "enviada" : "recebida";
                // OneLine flattens line breaks so each message takes exactly one transcript line;
                // the timestamp is shown in local time.
                _transcript.WriteLine(
                    $"[{sentAt.ToLocalTime():dd/MM/yyyy HH:mm:ss}] {Normalize(sender, "Participante")} ({direction}): {OneLine(message)}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failed transcript write must never end the support session.
            }
        }
    }

    public void AppendEvent(string description, DateTimeOffset? occurredAt = null)
    {
        if (string.IsNullOrWhiteSpace(description)) return;
        lock (_gate)
        {
            if (_completed) return;
            try
            {
                _transcript.WriteLine(
                    $"[{(occurredAt ?? DateTimeOffset.Now).ToLocalTime():dd/MM/yyyy HH:mm:ss}] SISTEMA: {OneLine(description)}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The live connection is more important than the event line.
            }
        }
    }

    public void RegisterRecording(string recordingPath)
    {
        if (string.IsNullOrWhiteSpace(recordingPath)) return;
        lock (_gate)
        {
            // Paths that differ only in letter case count as the same recording and are not listed
            // twice.
            if (_completed || _recordings.Contains(recordingPath, StringComparer.OrdinalIgnoreCase)) return;
            try
            {
                _recordings.Add(recordingPath);
                _transcript.WriteLine(
                    $"[{DateTimeOffset.Now:dd/MM/yyyy HH:mm:ss}] SISTEMA: gravação local salva em {recordingPath}");
                // Rewrites sessao.json so its recordings array includes the new path.
                WriteMetadata(null);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The recording itself can exist even if the index cannot be updated.
            }
        }
    }

    public void Complete(string outcome = "Sessão encerrada")
    {
        lock (_gate)
        {
            if (_completed) return;
            try
            {
                var completedAt = DateTimeOffset.Now;
                _transcript.WriteLine();
                _transcript.WriteLine($"Fim: {completedAt:dd/MM/yyyy HH:mm:ss zzz} · {OneLine(outcome)}");
                // Only a successful write here leaves a non-null completedAt in sessao.json.
                WriteMetadata(completedAt);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A truncated archive is acceptable; never block the support session teardown.
            }
            finally
            {
                // Runs even when the footer write fails, so the archive is always marked complete
                // and the writer released; only an IOException from Dispose is swallowed.
                _completed = true;
                try { _transcript.Dispose(); }
                catch (IOException)
                {
                    // No buffered state should prevent the connection cleanup path from continuing.
                }
            }
        }
    }

    public void Dispose()
    {
        // Ends with the default outcome; if Complete already ran, nothing happens.
        Complete();
    }

    private void WriteMetadata(DateTimeOffset? completedAt)
    {
        // With the Web defaults a null completedAt is written as null rather than left out.
        var metadata = new
        {
            schemaVersion = 1,
            requestId = RequestId,
            localRole = LocalRole,
            localName = LocalName,
            remoteName = RemoteName,
            startedAt = _startedAt,
            completedAt,
            chatTranscript = TranscriptPath,
            recordings = _recordings.ToArray()
        };
        // Replaces the whole file on each call rather than appending.
        File.WriteAllText(MetadataPath, JsonSerializer.Serialize(metadata, JsonOptions), new UTF8Encoding(false));
    }

    /// <summary>
    /// Documents comes first, then local application data; a blank folder path is skipped, and the
    /// lazy iterator only computes the second root if the first one failed.
    /// </summary>
    private static IEnumerable<string> CandidateRoots()
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documents))
            yield return Path.Combine(documents, "NORVARO", "Atendimentos");

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(local))
            yield return Path.Combine(local, "NORVARO", "Atendimentos");
    }

    private static string Normalize(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : OneLine(value.Trim());

    /// <summary>
    /// ReplaceLineEndings turns every newline sequence, CRLF included, into the marker, so "a\r\nb"
    /// becomes "a ↵ b"; NUL characters become spaces.
    /// </summary>
    private static string OneLine(string value) =>
        value.ReplaceLineEndings(" ↵ ").Replace('\0', ' ');
}

/// <summary>
/// Fields that a given Type does not use keep their zero or None defaults.
/// </summary>
public sealed record RemoteInputMessage(
    RemoteInputKind Type,
    double X = 0,
    double Y = 0,
    RemoteMouseButton Button = RemoteMouseButton.None,
    int Delta = 0,
    int VirtualKey = 0);

/// <summary>
/// Every payload field is optional and null by default, so one record shape serves every Kind.
/// </summary>
public sealed record RemoteChannelMessage(
    RemoteChannelMessageKind Kind,
    RemoteInputMessage? Input = null,
    string? Text = null,
    string? Sender = null,
    DateTimeOffset? SentAt = null,
    Guid? TransferId = null,
    string? FileName = null,
    long? FileSize = null,
    int? ChunkIndex = null,
    string? Data = null,
    bool? Accepted = null);

public static class RemoteControlProtocol
{
    public const int MaximumClipboardTextCharacters = 16_384;

    public static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    public static Uri CreateSocketUri(Uri serverAddress, Guid requestId, RemotePeerRole role)
    {
        var scheme = serverAddress.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return new UriBuilder(serverAddress)
        {
            Scheme = scheme,
            Path = $"api/v1/remote/{requestId}",
            Query = $"role={role.ToString().ToLowerInvariant()}"
        }.Uri;
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Enums travel as their declared names instead of numbers.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }
}

// Shows the two libraries as a caller uses them: a customer session approved for a technician, its
// local archive, and a recording of the JPEG files named on the command line (each about a second).
using Norvaro.Recording;
using Norvaro.Shared.Networking;
using Norvaro.Shared.Sessions;

var serverUrl = NorvaroEndpointConfiguration.ResolveServerUrl();
Console.WriteLine($"Servidor: {serverUrl}");
using var api = new NorvaroApiClient(serverUrl);

// The second argument goes where the client sends its version, and the public code printed next is
// what a technician types to reach this session.
var session = await api.CreateSessionAsync(Environment.MachineName, "exemplo");
Console.WriteLine($"Código da sessão: {session.PublicCode}");
// One process plays both sides here: the technician's request finds the session by its public
// code, and the customer's approval uses the session id and client token together with the request
// id returned here.
var access = await api.CreateAccessRequestAsync(session.PublicCode, "Técnico de exemplo", RemoteConnectionMode.Vnc);
await api.DecideRequestAsync(session.SessionId, access.RequestId, session.ClientToken, approved: true);
// The technician's side reads the outcome with its own request token, not with the client token.
var status = await api.GetRequestStatusAsync(access.RequestId, access.RequestToken);
Console.WriteLine($"Status lido pelo técnico: {status.Status}");

// TryCreate gives null when no folder can hold the archive, and the example then stops.
using var archive = LocalSessionArchive.TryCreate(access.RequestId, "Cliente", Environment.MachineName, "Técnico de exemplo")
    ?? throw new IOException("Nenhuma pasta pôde guardar o histórico da sessão.");
archive.AppendChat("Técnico de exemplo", "Olá! Vou gravar a sua tela.", DateTimeOffset.Now, sentLocally: false);

if (args.Length > 0)
{
    await using var recorder = await H264Mp4Recorder.CreateAsync(Path.Combine(archive.DirectoryPath, "gravacao.mp4"));
    foreach (var jpegPath in args)
    {
        var frame = await File.ReadAllBytesAsync(jpegPath);
        for (var tick = 0; tick < H264Mp4Recorder.FramesPerSecond; tick++)
        {
            recorder.SubmitJpegFrame(frame);
            await Task.Delay(1000 / H264Mp4Recorder.FramesPerSecond);
        }
    }
    await recorder.StopAsync();
    archive.RegisterRecording(recorder.Path);
    Console.WriteLine($"Gravação: {recorder.Path} ({recorder.FrameCount} quadros)");
}

// This runs whether or not any JPEG paths were given on the command line.
archive.Complete();
Console.WriteLine($"Histórico: {archive.TranscriptPath}");
Console.WriteLine($"Metadados: {archive.MetadataPath}");

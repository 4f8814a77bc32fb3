namespace Norvaro.Shared.Sessions;

/// <summary>
/// These values cross the wire between peers, so both ends must share this exact set.
/// </summary>
public enum RemoteChannelMessageKind
{
    Input,
    Chat,
    Status,

    // Solicitação do atendente para receber a área de transferência atual do cliente.
    ClipboardRequest,

    // Conteúdo textual de uma transferência autorizada pelo cliente.
    ClipboardText,
    FileOffer,
    FileDecision,
    FileChunk,
    FileComplete,
    RecordingState,
}

/// <summary>
/// Identifies which side of a session a peer is on; both ends need to recognize the same roles.
/// </summary>
public enum RemotePeerRole
{
    Client,
    Technician,
}

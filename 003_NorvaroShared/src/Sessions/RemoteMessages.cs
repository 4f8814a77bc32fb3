/*
 * Shared enums for the connection mode and for the kinds of pointer and keyboard input.
 */
namespace Norvaro.Shared.Sessions;

public enum RemoteConnectionMode
{
    Vnc,
    Rdp,
}

public enum RemoteInputKind
{
    PointerMove,
    MouseDown,
    MouseUp,
    MouseWheel,
    KeyDown,
    KeyUp,
}

public enum RemoteMouseButton
{
    None,
    Left,
    Right,
    Middle,
}

// Sostituto del pacchetto Silk.NET.Input, che il registro NuGet non serve:
// tasti, pulsanti del mouse, rotella e le interfacce dei dispositivi di input.
using System.Numerics;
using Silk.NET.Windowing;
using Silk.NET.Windowing.Glfw;

namespace Silk.NET.Input;

/// <summary>Tasti della tastiera; i valori sono quelli di GLFW (layout americano).</summary>
public enum Key
{
    Unknown = -1,
    Space = 32,
    Apostrophe = 39,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    Number0 = 48, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
    Semicolon = 59,
    Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91,
    BackSlash = 92,
    RightBracket = 93,
    GraveAccent = 96,
    World1 = 161,
    World2 = 162,
    Escape = 256,
    Enter = 257,
    Tab = 258,
    Backspace = 259,
    Insert = 260,
    Delete = 261,
    Right = 262,
    Left = 263,
    Down = 264,
    Up = 265,
    PageUp = 266,
    PageDown = 267,
    Home = 268,
    End = 269,
    CapsLock = 280,
    ScrollLock = 281,
    NumLock = 282,
    PrintScreen = 283,
    Pause = 284,
    F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, F16, F17, F18, F19, F20,
    F21, F22, F23, F24, F25,
    Keypad0 = 320, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadDecimal = 330,
    KeypadDivide = 331,
    KeypadMultiply = 332,
    KeypadSubtract = 333,
    KeypadAdd = 334,
    KeypadEnter = 335,
    KeypadEqual = 336,
    ShiftLeft = 340,
    ControlLeft = 341,
    AltLeft = 342,
    SuperLeft = 343,
    ShiftRight = 344,
    ControlRight = 345,
    AltRight = 346,
    SuperRight = 347,
    Menu = 348,
}

/// <summary>Pulsanti del mouse; i valori sono quelli di GLFW.</summary>
public enum MouseButton
{
    Unknown = -1,
    Left = 0,
    Right = 1,
    Middle = 2,
    Button4 = 3,
    Button5 = 4,
    Button6 = 5,
    Button7 = 6,
    Button8 = 7,
}

/// <summary>Uno scatto della rotella: Y verticale (positivo in avanti), X orizzontale.</summary>
public readonly record struct ScrollWheel(float X, float Y);

public interface IInputDevice
{
    string Name { get; }
    int Index { get; }
    bool IsConnected { get; }
}

public interface IKeyboard : IInputDevice
{
    bool IsKeyPressed(Key key);
    /// <summary>Tasto premuto (anche quando si ripete tenendolo giù); l'intero è lo scancode.</summary>
    event Action<IKeyboard, Key, int>? KeyDown;
    event Action<IKeyboard, Key, int>? KeyUp;
    /// <summary>Carattere scritto, già tradotto dal layout della tastiera.</summary>
    event Action<IKeyboard, char>? KeyChar;
}

public interface IMouse : IInputDevice
{
    /// <summary>Posizione del puntatore nella finestra, in coordinate della finestra.</summary>
    Vector2 Position { get; set; }
    bool IsButtonPressed(MouseButton button);
    event Action<IMouse, MouseButton>? MouseDown;
    event Action<IMouse, MouseButton>? MouseUp;
    event Action<IMouse, Vector2>? MouseMove;
    event Action<IMouse, ScrollWheel>? Scroll;
}

/// <summary>I dispositivi di input di una finestra.</summary>
public interface IInputContext : IDisposable
{
    nint Handle { get; }
    IReadOnlyList<IKeyboard> Keyboards { get; }
    IReadOnlyList<IMouse> Mice { get; }
}

public static class InputWindowExtensions
{
    /// <summary>Crea un contesto di input (una tastiera e un mouse) sopra una finestra di questo sostituto.</summary>
    public static IInputContext CreateInput(this IView view) =>
        view is GlfwWindow w
            ? new Glfw.GlfwInputContext(w)
            : throw new ArgumentException("Il contesto di input vuole una finestra creata con Window.Create.", nameof(view));
}

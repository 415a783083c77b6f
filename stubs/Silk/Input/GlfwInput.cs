// Sostituto del pacchetto Silk.NET.Input.Glfw, che il registro NuGet non serve:
// tastiera e mouse letti dagli eventi GLFW della finestra.
using System.Numerics;
using System.Text;
using Silk.NET.Windowing.Glfw;
using static Silk.NET.Windowing.Glfw.GlfwNative;

namespace Silk.NET.Input.Glfw;

/// <summary>
/// RegisterPlatform has an empty body here, whereas in Silk.NET it adds the GLFW input platform
/// that CreateInput then looks up.
/// </summary>
public static class GlfwInput
{
    /// <summary>Registra GLFW come piattaforma dell'input. Qui è l'unica: non c'è altro da fare.</summary>
    public static void RegisterPlatform() { }
}

/// <summary>Tastiera e mouse di una finestra GLFW; si stacca dalla finestra con <see cref="Dispose"/>.</summary>
internal sealed class GlfwInputContext : IInputContext
{
    readonly GlfwWindow _window;
    readonly GlfwKeyboard _keyboard;
    readonly GlfwMouse _mouse;
    bool _disposed;

    public GlfwInputContext(GlfwWindow window)
    {
        _window = window;
        _keyboard = new GlfwKeyboard(window);
        _mouse = new GlfwMouse(window);
        window.RawKey += _keyboard.OnKey;
        window.RawChar += _keyboard.OnChar;
        window.RawMouseButton += _mouse.OnButton;
        window.RawCursorPos += _mouse.OnCursorPos;
        window.RawScroll += _mouse.OnScroll;
        Keyboards = [_keyboard];
        Mice = [_mouse];
    }

    public nint Handle => _window.Handle;
    public IReadOnlyList<IKeyboard> Keyboards { get; }
    public IReadOnlyList<IMouse> Mice { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _window.RawKey -= _keyboard.OnKey;
        _window.RawChar -= _keyboard.OnChar;
        _window.RawMouseButton -= _mouse.OnButton;
        _window.RawCursorPos -= _mouse.OnCursorPos;
        _window.RawScroll -= _mouse.OnScroll;
        _keyboard.Connected = _mouse.Connected = false;
    }
}

/// <summary>
/// Silk.NET's IKeyboard also offers ClipboardText, SupportedKeys, IsScancodePressed and
/// BeginInput/EndInput, which this keyboard lacks.
/// </summary>
internal sealed class GlfwKeyboard(GlfwWindow window) : IKeyboard
{
    internal bool Connected = true;

    public string Name => "GLFW keyboard";
    public int Index => 0;
    public bool IsConnected => Connected;

    public event Action<IKeyboard, Key, int>? KeyDown;
    public event Action<IKeyboard, Key, int>? KeyUp;
    public event Action<IKeyboard, char>? KeyChar;

    public bool IsKeyPressed(Key key)
    {
        // Un tasto sconosciuto o fuori intervallo non è mai premuto (e GLFW non deve vederlo).
        int k = (int)key;
        return window.Handle != 0 && k >= (int)Key.Space && k <= KeyLast && glfwGetKey(window.Handle, k) == Press;
    }

    internal void OnKey(int key, int scancode, int action, int mods)
    {
        var k = Enum.IsDefined((Key)key) ? (Key)key : Key.Unknown;
        if (action == Release) KeyUp?.Invoke(this, k, scancode);
        else KeyDown?.Invoke(this, k, scancode);
    }

    internal void OnChar(uint codepoint)
    {
        // Fuori dal piano base Unicode il carattere arriva come coppia surrogata.
        if (!Rune.TryCreate(codepoint, out var rune)) return;
        Span<char> chars = stackalloc char[2];
        int n = rune.EncodeToUtf16(chars);
        for (int i = 0; i < n; i++) KeyChar?.Invoke(this, chars[i]);
    }
}

/// <summary>
/// Silk.NET's IMouse also offers ScrollWheels, Cursor, SupportedButtons and Click/DoubleClick
/// events, which this mouse lacks.
/// </summary>
internal sealed class GlfwMouse(GlfwWindow window) : IMouse
{
    internal bool Connected = true;

    public string Name => "GLFW mouse";
    public int Index => 0;
    public bool IsConnected => Connected;

    public event Action<IMouse, MouseButton>? MouseDown;
    public event Action<IMouse, MouseButton>? MouseUp;
    public event Action<IMouse, Vector2>? MouseMove;
    public event Action<IMouse, ScrollWheel>? Scroll;

    public Vector2 Position
    {
        get
        {
            if (window.Handle == 0) return default;
            glfwGetCursorPos(window.Handle, out double x, out double y);
            return new Vector2((float)x, (float)y);
        }
        set
        {
            if (window.Handle != 0) glfwSetCursorPos(window.Handle, value.X, value.Y);
        }
    }

    public bool IsButtonPressed(MouseButton button) =>
        window.Handle != 0 && button is >= MouseButton.Left and <= MouseButton.Button8 &&
        glfwGetMouseButton(window.Handle, (int)button) == Press;

    internal void OnButton(int button, int action, int mods)
    {
        var b = button is >= 0 and <= MouseButtonLast ? (MouseButton)button : MouseButton.Unknown;
        if (action == Press) MouseDown?.Invoke(this, b);
        else if (action == Release) MouseUp?.Invoke(this, b);
    }

    internal void OnCursorPos(double x, double y) => MouseMove?.Invoke(this, new Vector2((float)x, (float)y));

    internal void OnScroll(double x, double y) => Scroll?.Invoke(this, new ScrollWheel((float)x, (float)y));
}

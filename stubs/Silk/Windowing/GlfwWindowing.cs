// Sostituto del pacchetto Silk.NET.Windowing.Glfw, che il registro NuGet non serve:
// la piattaforma GLFW, unica di questo sostituto. Tiene l'elenco delle finestre vive per smistare
// i callback di GLFW e accende/spegne la libreria.
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using static Silk.NET.Windowing.Glfw.GlfwNative;

namespace Silk.NET.Windowing.Glfw;

public static unsafe class GlfwWindowing
{
    static bool _initialized;
    static readonly Dictionary<nint, GlfwWindow> Windows = new();
    static ExceptionDispatchInfo? _pending;

    /// <summary>Ultimo errore segnalato da GLFW (solo per i messaggi).</summary>
    internal static string? LastError { get; private set; }

    /// <summary>Registra GLFW come piattaforma delle finestre. Qui è l'unica, quindi basta che la libreria ci sia.</summary>
    public static void RegisterPlatform() { }

    /// <summary>Accende GLFW la prima volta che serve (o dopo che l'ultima finestra l'ha spenta).</summary>
    internal static void EnsureInit()
    {
        if (_initialized) return;
        glfwSetErrorCallback(&OnError);
        if (glfwInit() == False)
            throw new Silk.NET.Core.PlatformException("GLFW non si avvia: " + (LastError ?? "errore sconosciuto"));
        _initialized = true;
    }

    internal static void Add(GlfwWindow w) => Windows[w.Handle] = w;

    /// <summary>Toglie la finestra; quando non ne resta nessuna GLFW viene spento.</summary>
    internal static void Remove(nint handle)
    {
        Windows.Remove(handle);
        if (Windows.Count == 0 && _initialized)
        {
            glfwTerminate();
            _initialized = false;
        }
    }

    internal static bool IsAlive(nint handle) => handle != 0 && Windows.ContainsKey(handle);

    /// <summary>Esegue un gestore per la finestra nativa; un'eccezione non può attraversare GLFW,
    /// quindi viene messa da parte e rilanciata quando <c>glfwPollEvents</c> è tornato.</summary>
    internal static void Dispatch(nint handle, Action<GlfwWindow> action)
    {
        if (!Windows.TryGetValue(handle, out var w)) return;
        try { action(w); }
        catch (Exception ex) { _pending ??= ExceptionDispatchInfo.Capture(ex); }
    }

    internal static void PollEvents()
    {
        glfwPollEvents();
        var p = _pending;
        _pending = null;
        p?.Throw();
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnError(int code, byte* description) =>
        LastError = $"0x{code:X}: {Marshal.PtrToStringUTF8((nint)description)}";
}

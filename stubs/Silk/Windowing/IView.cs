// Sostituto del pacchetto Silk.NET.Windowing, che il registro NuGet non serve:
// le interfacce della finestra, della vista e del monitor.
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>Superficie con un contesto OpenGL, un ciclo di eventi e i suoi eventi.</summary>
public interface IView : IGLContextSource, INativeWindowSource, IDisposable
{
    /// <summary>La finestra nativa (GLFWwindow*), 0 prima di <see cref="Initialize"/>.</summary>
    nint Handle { get; }
    bool IsInitialized { get; }
    /// <summary>Vero quando la finestra ha chiesto di chiudersi: il ciclo di <see cref="Run"/> si ferma.</summary>
    bool IsClosing { get; set; }
    /// <summary>Secondi dall'inizializzazione.</summary>
    double Time { get; }
    Vector2D<int> Size { get; }
    Vector2D<int> FramebufferSize { get; }
    bool VSync { get; set; }

    /// <summary>Dopo la creazione della finestra, col contesto corrente.</summary>
    event Action? Load;
    event Action<double>? Update;
    /// <summary>Ogni fotogramma, col contesto corrente; poi i buffer vengono scambiati.</summary>
    event Action<double>? Render;
    event Action<Vector2D<int>>? Resize;
    event Action<Vector2D<int>>? FramebufferResize;
    /// <summary>Una volta, prima che la finestra sparisca, col contesto ancora valido.</summary>
    event Action? Closing;
    event Action<bool>? FocusChanged;

    /// <summary>Crea la finestra nativa e il contesto, poi alza <see cref="Load"/>.</summary>
    void Initialize();
    /// <summary>Inizializza e gira eventi, aggiornamento e disegno finché la finestra non si chiude; poi la distrugge.</summary>
    void Run();
    /// <summary>Elabora gli eventi in attesa (di tutte le finestre GLFW).</summary>
    void DoEvents();
    void DoUpdate();
    /// <summary>Rende corrente il proprio contesto, alza <see cref="Render"/>, scambia i buffer e rimette il contesto di prima.</summary>
    void DoRender();
    void Close();
    /// <summary>Alza <see cref="Closing"/> se non è già successo e distrugge la finestra nativa.</summary>
    void Reset();
    void MakeCurrent();
}

/// <summary>Finestra di primo livello.</summary>
public interface IWindow : IView
{
    new Vector2D<int> Size { get; set; }
    Vector2D<int> Position { get; set; }
    string Title { get; set; }
    WindowState WindowState { get; set; }
    bool IsVisible { get; set; }
    /// <summary>Il monitor su cui sta (quasi tutta) la finestra.</summary>
    IMonitor? Monitor { get; }
    void SetWindowIcon(ReadOnlySpan<RawImage> icons);
}

/// <summary>Un monitor collegato.</summary>
public interface IMonitor
{
    string Name { get; }
    int Index { get; }
    Rectangle<int> Bounds { get; }
    VideoMode VideoMode { get; }
}

// Sostituto del pacchetto Silk.NET.Windowing, che il registro NuGet non serve:
// le opzioni della finestra e la descrizione del contesto grafico richiesto.
using Silk.NET.Maths;

namespace Silk.NET.Windowing;

/// <summary>Stato della finestra sullo schermo.</summary>
public enum WindowState
{
    Normal,
    Minimized,
    Maximized,
    Fullscreen,
}

/// <summary>Quale API grafica vive nel contesto della finestra.</summary>
public enum ContextAPI
{
    None,
    OpenGL,
    OpenGLES,
    Vulkan,
}

/// <summary>Profilo del contesto OpenGL.</summary>
public enum ContextProfile
{
    Core,
    Compatibility,
}

/// <summary>Opzioni del contesto OpenGL (combinabili).</summary>
[Flags]
public enum ContextFlags
{
    Default = 0,
    Debug = 1,
    ForwardCompatible = 2,
}

/// <summary>Versione dell'API richiesta, per esempio 3.3.</summary>
public readonly record struct APIVersion(int MajorVersion, int MinorVersion)
{
    public override string ToString() => $"{MajorVersion}.{MinorVersion}";
}

/// <summary>Il contesto grafico chiesto alla finestra.</summary>
public readonly record struct GraphicsAPI(ContextAPI API, ContextProfile Profile, ContextFlags Flags, APIVersion Version)
{
    /// <summary>OpenGL 3.3 core, come fa il programma.</summary>
    public static GraphicsAPI Default { get; } =
        new(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible, new APIVersion(3, 3));
}

/// <summary>Modo video di un monitor.</summary>
public readonly record struct VideoMode(Vector2D<int>? Resolution, int? RefreshRate);

/// <summary>Tutto ciò che serve a creare una finestra; si usa con <c>with</c> partendo da <see cref="Default"/>.</summary>
public record struct WindowOptions
{
    public Vector2D<int> Size { get; set; }
    public Vector2D<int> Position { get; set; }
    public string Title { get; set; }
    /// <summary>Campioni del multisampling; null o 0 lo lasciano spento.</summary>
    public int? Samples { get; set; }
    public WindowState WindowState { get; set; }
    public bool VSync { get; set; }
    public GraphicsAPI API { get; set; }
    public bool IsVisible { get; set; }

    public static WindowOptions Default { get; } = new()
    {
        Size = new Vector2D<int>(1280, 720),
        Position = new Vector2D<int>(50, 50),
        Title = "Silk.NET Window",
        Samples = null,
        WindowState = WindowState.Normal,
        VSync = true,
        API = GraphicsAPI.Default,
        IsVisible = true,
    };
}

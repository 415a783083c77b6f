// Sostituto del pacchetto Silk.NET.Windowing, che il registro NuGet non serve:
// il punto di ingresso che crea le finestre (sempre con GLFW).
using Silk.NET.Core;
using Silk.NET.Windowing.Glfw;

namespace Silk.NET.Windowing;

public static class Window
{
    /// <summary>Crea una finestra GLFW; quella nativa nasce a <see cref="IView.Initialize"/> o <see cref="IView.Run"/>.</summary>
    public static IWindow Create(WindowOptions options)
    {
        // Qui GLFW è l'unica piattaforma: registrarla prima è buona abitudine, non un obbligo.
        GlfwWindowing.RegisterPlatform();
        return new GlfwWindow(options);
    }
}

public static class WindowExtensions
{
    /// <summary>Imposta un'unica icona.</summary>
    public static void SetWindowIcon(this IWindow window, ref RawImage icon) =>
        window.SetWindowIcon(new ReadOnlySpan<RawImage>(in icon));
}

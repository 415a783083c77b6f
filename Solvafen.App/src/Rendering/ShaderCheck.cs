using Silk.NET.OpenGL;
using Silk.NET.Windowing;

namespace Solvafen.App.Rendering;

/// <summary>Compila/linka gli shader su un contesto OpenGL effimero (niente finestre visibili) e stampa il risultato. Restituisce 0 se tutti gli shader compilano, 1 al primo errore.</summary>
internal static class ShaderCheck
{
    public static int Run()
    {
        // The GLFW backend must be registered before Window.Create, or no windowing platform is
        // available.
        Silk.NET.Windowing.Glfw.GlfwWindowing.RegisterPlatform();
        // Starts as failure, so the result stays 1 if Load never runs or compilation throws.
        var code = 1;
        var opts = WindowOptions.Default with { Size = new(64, 64), IsVisible = false, API = new(ContextAPI.OpenGL, ContextProfile.Core, ContextFlags.ForwardCompatible, new APIVersion(3, 3)) };
        using var win = Window.Create(opts);
        // A GL context exists only once Load fires, so compilation has to happen here.
        win.Load += () =>
        {
            try
            {
                using var sp = new ShaderProgram(GL.GetApi(win),
                    Shaders.Vertex,
                    Shaders.Fragment);
                Console.WriteLine("shader OK");
                code = 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("shader ERRORE: " + ex.Message);
            }
            // Closing ends win.Run; without it the hidden window would loop forever.
            win.Close();
        };
        win.Run();
        return code;
    }
}

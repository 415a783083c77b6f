// Sostituto del pacchetto Silk.NET.Windowing.Glfw, che il registro NuGet non serve:
// le poche funzioni di GLFW 3 (libglfw.so.3 di Debian) che finestre e input del sostituto usano.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Silk.NET.Windowing.Glfw;

/// <summary>Chiamate dirette a GLFW 3. Tutte vanno fatte dal thread principale.</summary>
internal static unsafe class GlfwNative
{
    /// <summary>
    /// This loads the GLFW already installed on the system, whereas the Silk.NET GLFW package ships
    /// its own native build of the library.
    /// </summary>
    const string Lib = "libglfw.so.3";

    // Costanti di glfw3.h usate qui.
    public const int True = 1, False = 0;
    public const int Release = 0, Press = 1, Repeat = 2;
    public const int ModShift = 1, ModControl = 2, ModAlt = 4, ModSuper = 8;
    public const int Focused = 0x20001, Iconified = 0x20002, Resizable = 0x20003, Visible = 0x20004,
        Decorated = 0x20005, Maximized = 0x20008;
    public const int Samples = 0x2100D, DoubleBuffer = 0x21010;
    public const int ClientApi = 0x22001, ContextVersionMajor = 0x22002, ContextVersionMinor = 0x22003,
        OpenGLForwardCompat = 0x22006, OpenGLDebugContext = 0x22007, OpenGLProfile = 0x22008;
    public const int NoApi = 0, OpenGLApi = 0x30001, OpenGLESApi = 0x30002;
    public const int OpenGLAnyProfile = 0, OpenGLCoreProfile = 0x32001, OpenGLCompatProfile = 0x32002;
    public const int KeyLast = 348, MouseButtonLast = 7;

    [StructLayout(LayoutKind.Sequential)]
    public struct VidMode { public int Width, Height, RedBits, GreenBits, BlueBits, RefreshRate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Image { public int Width, Height; public byte* Pixels; }

    static GlfwNative()
    {
        // Su Linux basta il nome di Debian; altrove si prova il nome usuale della libreria.
        NativeLibrary.SetDllImportResolver(typeof(GlfwNative).Assembly, Resolve);
    }

    static nint Resolve(string name, Assembly asm, DllImportSearchPath? path)
    {
        if (name != Lib) return 0;
        string[] candidates = OperatingSystem.IsWindows() ? ["glfw3.dll", "glfw.dll"]
            : OperatingSystem.IsMacOS() ? ["libglfw.3.dylib", "libglfw.dylib"]
            : ["libglfw.so.3", "libglfw.so"];
        foreach (var c in candidates)
            if (NativeLibrary.TryLoad(c, asm, path, out var h)) return h;
        return 0;
    }

    static nint _handle;

    /// <summary>Funzione facoltativa della libreria (per esempio glfwGetX11Window), 0 se manca.</summary>
    public static nint OptionalExport(string name)
    {
        if (_handle == 0)
        {
            // Il resolver è già installato: qualunque chiamata l'ha fatto caricare.
            foreach (var c in new[] { Lib, "libglfw.so", "glfw3.dll", "libglfw.3.dylib" })
                if (NativeLibrary.TryLoad(c, typeof(GlfwNative).Assembly, null, out _handle)) break;
        }
        return _handle != 0 && NativeLibrary.TryGetExport(_handle, name, out var p) ? p : 0;
    }

    [DllImport(Lib)] public static extern int glfwInit();
    [DllImport(Lib)] public static extern void glfwTerminate();
    [DllImport(Lib)] public static extern nint glfwSetErrorCallback(delegate* unmanaged[Cdecl]<int, byte*, void> cb);
    [DllImport(Lib)] public static extern void glfwDefaultWindowHints();
    [DllImport(Lib)] public static extern void glfwWindowHint(int hint, int value);
    [DllImport(Lib)] public static extern nint glfwCreateWindow(int width, int height, byte* title, nint monitor, nint share);
    [DllImport(Lib)] public static extern void glfwDestroyWindow(nint window);
    [DllImport(Lib)] public static extern int glfwWindowShouldClose(nint window);
    [DllImport(Lib)] public static extern void glfwSetWindowShouldClose(nint window, int value);
    [DllImport(Lib)] public static extern void glfwPollEvents();
    [DllImport(Lib)] public static extern void glfwMakeContextCurrent(nint window);
    [DllImport(Lib)] public static extern nint glfwGetCurrentContext();
    [DllImport(Lib)] public static extern void glfwSwapBuffers(nint window);
    [DllImport(Lib)] public static extern byte* glfwGetClipboardString(nint window);
    [DllImport(Lib)] public static extern void glfwSetClipboardString(nint window, byte* text);
    [DllImport(Lib)] public static extern void glfwSwapInterval(int interval);
    [DllImport(Lib)] public static extern nint glfwGetProcAddress(byte* name);
    [DllImport(Lib)] public static extern void glfwGetWindowSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwSetWindowSize(nint window, int width, int height);
    [DllImport(Lib)] public static extern void glfwGetFramebufferSize(nint window, out int width, out int height);
    [DllImport(Lib)] public static extern void glfwGetWindowPos(nint window, out int x, out int y);
    [DllImport(Lib)] public static extern void glfwSetWindowPos(nint window, int x, int y);
    [DllImport(Lib)] public static extern void glfwSetWindowTitle(nint window, byte* title);
    [DllImport(Lib)] public static extern void glfwShowWindow(nint window);
    [DllImport(Lib)] public static extern void glfwHideWindow(nint window);
    [DllImport(Lib)] public static extern void glfwMaximizeWindow(nint window);
    [DllImport(Lib)] public static extern void glfwRestoreWindow(nint window);
    [DllImport(Lib)] public static extern void glfwIconifyWindow(nint window);
    [DllImport(Lib)] public static extern int glfwGetWindowAttrib(nint window, int attrib);
    [DllImport(Lib)] public static extern void glfwSetWindowIcon(nint window, int count, Image* images);
    [DllImport(Lib)] public static extern nint* glfwGetMonitors(out int count);
    [DllImport(Lib)] public static extern nint glfwGetPrimaryMonitor();
    [DllImport(Lib)] public static extern void glfwGetMonitorPos(nint monitor, out int x, out int y);
    [DllImport(Lib)] public static extern VidMode* glfwGetVideoMode(nint monitor);
    [DllImport(Lib)] public static extern byte* glfwGetMonitorName(nint monitor);
    [DllImport(Lib)] public static extern nint glfwGetWindowMonitor(nint window);
    [DllImport(Lib)] public static extern void glfwSetWindowMonitor(nint window, nint monitor, int x, int y, int width, int height, int refreshRate);
    [DllImport(Lib)] public static extern int glfwGetKey(nint window, int key);
    [DllImport(Lib)] public static extern int glfwGetMouseButton(nint window, int button);
    [DllImport(Lib)] public static extern void glfwGetCursorPos(nint window, out double x, out double y);
    [DllImport(Lib)] public static extern void glfwSetCursorPos(nint window, double x, double y);
    [DllImport(Lib)] public static extern nint glfwSetKeyCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, int, int, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetCharCallback(nint window, delegate* unmanaged[Cdecl]<nint, uint, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetMouseButtonCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, int, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetCursorPosCallback(nint window, delegate* unmanaged[Cdecl]<nint, double, double, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetScrollCallback(nint window, delegate* unmanaged[Cdecl]<nint, double, double, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetWindowSizeCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetFramebufferSizeCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, int, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetWindowCloseCallback(nint window, delegate* unmanaged[Cdecl]<nint, void> cb);
    [DllImport(Lib)] public static extern nint glfwSetWindowFocusCallback(nint window, delegate* unmanaged[Cdecl]<nint, int, void> cb);

    /// <summary>Stringa UTF-8 terminata da zero, per i parametri char* di GLFW.</summary>
    public static byte[] Utf8(string s)
    {
        var bytes = new byte[System.Text.Encoding.UTF8.GetByteCount(s) + 1];
        System.Text.Encoding.UTF8.GetBytes(s, bytes);
        return bytes;
    }
}

// Sostituto del pacchetto Silk.NET.Windowing.Glfw, che il registro NuGet non serve:
// la finestra GLFW con il suo contesto OpenGL, il ciclo di eventi e i dati nativi.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Silk.NET.Core;
using Silk.NET.Core.Contexts;
using Silk.NET.Core.Loader;
using Silk.NET.Maths;
using static Silk.NET.Windowing.Glfw.GlfwNative;

namespace Silk.NET.Windowing.Glfw;

/// <summary>Finestra GLFW; la finestra nativa esiste tra <see cref="Initialize"/> e <see cref="Reset"/>.</summary>
internal sealed unsafe class GlfwWindow : IWindow
{
    WindowOptions _options;
    GlfwContext? _context;
    RawImage[]? _pendingIcons;
    bool _closing, _closingRaised;
    readonly Stopwatch _clock = new();
    double _lastUpdate, _lastRender;

    public GlfwWindow(WindowOptions options) => _options = options;

    public nint Handle { get; private set; }
    public bool IsInitialized => Handle != 0;
    public IGLContext? GLContext => _context;
    public INativeWindow? Native => Handle != 0 ? new GlfwNativeWindow(Handle) : null;
    public double Time => _clock.Elapsed.TotalSeconds;

    public event Action? Load;
    public event Action<double>? Update;
    public event Action<double>? Render;
    public event Action<Vector2D<int>>? Resize;
    public event Action<Vector2D<int>>? FramebufferResize;
    public event Action? Closing;
    public event Action<bool>? FocusChanged;

    // Eventi grezzi di GLFW per i contesti di input (Silk.NET.Input) sopra questa finestra.
    internal event Action<int, int, int, int>? RawKey;          // tasto, scancode, azione, modificatori
    internal event Action<uint>? RawChar;                       // codice Unicode
    internal event Action<int, int, int>? RawMouseButton;       // pulsante, azione, modificatori
    internal event Action<double, double>? RawCursorPos;
    internal event Action<double, double>? RawScroll;

    public bool IsClosing
    {
        get => _closing || (Handle != 0 && glfwWindowShouldClose(Handle) != False);
        set
        {
            _closing = value;
            if (Handle != 0) glfwSetWindowShouldClose(Handle, value ? True : False);
        }
    }

    public Vector2D<int> Size
    {
        get
        {
            if (Handle == 0) return _options.Size;
            glfwGetWindowSize(Handle, out int w, out int h);
            return new(w, h);
        }
        set
        {
            _options.Size = value;
            if (Handle != 0) glfwSetWindowSize(Handle, value.X, value.Y);
        }
    }

    public Vector2D<int> FramebufferSize
    {
        get
        {
            if (Handle == 0) return _options.Size;
            glfwGetFramebufferSize(Handle, out int w, out int h);
            return new(w, h);
        }
    }

    public Vector2D<int> Position
    {
        get
        {
            if (Handle == 0) return _options.Position;
            glfwGetWindowPos(Handle, out int x, out int y);
            return new(x, y);
        }
        set
        {
            _options.Position = value;
            if (Handle != 0) glfwSetWindowPos(Handle, value.X, value.Y);
        }
    }

    public string Title
    {
        get => _options.Title;
        set
        {
            _options.Title = value;
            if (Handle != 0)
                fixed (byte* t = Utf8(value)) glfwSetWindowTitle(Handle, t);
        }
    }

    public bool IsVisible
    {
        get => Handle != 0 ? glfwGetWindowAttrib(Handle, Visible) != False : _options.IsVisible;
        set
        {
            _options.IsVisible = value;
            if (Handle == 0) return;
            if (value) glfwShowWindow(Handle); else glfwHideWindow(Handle);
        }
    }

    public bool VSync
    {
        get => _options.VSync;
        set
        {
            _options.VSync = value;
            if (Handle != 0) WithContext(() => glfwSwapInterval(value ? 1 : 0));
        }
    }

    public WindowState WindowState
    {
        get
        {
            if (Handle == 0) return _options.WindowState;
            if (glfwGetWindowMonitor(Handle) != 0) return WindowState.Fullscreen;
            if (glfwGetWindowAttrib(Handle, Iconified) != False) return WindowState.Minimized;
            return glfwGetWindowAttrib(Handle, Maximized) != False ? WindowState.Maximized : WindowState.Normal;
        }
        set
        {
            _options.WindowState = value;
            if (Handle == 0) return;
            if (value != WindowState.Fullscreen && glfwGetWindowMonitor(Handle) != 0)
            {
                // Esce dallo schermo intero tornando dove e grande com'era nelle opzioni.
                glfwSetWindowMonitor(Handle, 0, _options.Position.X, _options.Position.Y,
                    _options.Size.X, _options.Size.Y, 0);
            }
            switch (value)
            {
                case WindowState.Normal: glfwRestoreWindow(Handle); break;
                case WindowState.Minimized: glfwIconifyWindow(Handle); break;
                case WindowState.Maximized: glfwMaximizeWindow(Handle); break;
                case WindowState.Fullscreen:
                    var m = glfwGetPrimaryMonitor();
                    var mode = m != 0 ? glfwGetVideoMode(m) : null;
                    if (mode != null)
                        glfwSetWindowMonitor(Handle, m, 0, 0, mode->Width, mode->Height, mode->RefreshRate);
                    break;
            }
        }
    }

    public IMonitor? Monitor
    {
        get
        {
            if (Handle == 0) return null;
            var full = glfwGetWindowMonitor(Handle);
            nint* list = glfwGetMonitors(out int count);
            if (list == null || count == 0) return null;
            // A schermo intero il monitor è noto; altrimenti vince quello che contiene il centro della finestra.
            var pos = Position;
            var size = Size;
            int cx = pos.X + size.X / 2, cy = pos.Y + size.Y / 2;
            int best = 0;
            for (int i = 0; i < count; i++)
            {
                if (full != 0)
                {
                    if (list[i] == full) { best = i; break; }
                    continue;
                }
                var b = new GlfwMonitor(list[i], i).Bounds;
                if (cx >= b.Origin.X && cy >= b.Origin.Y && cx < b.Origin.X + b.Size.X && cy < b.Origin.Y + b.Size.Y)
                {
                    best = i;
                    break;
                }
            }
            return new GlfwMonitor(list[best], best);
        }
    }

    public void Initialize()
    {
        if (Handle != 0) return;
        GlfwWindowing.EnsureInit();
        glfwDefaultWindowHints();
        var api = _options.API;
        switch (api.API)
        {
            case ContextAPI.OpenGL:
            case ContextAPI.OpenGLES:
                glfwWindowHint(ClientApi, api.API == ContextAPI.OpenGL ? OpenGLApi : OpenGLESApi);
                if (api.Version.MajorVersion > 0)
                {
                    glfwWindowHint(ContextVersionMajor, api.Version.MajorVersion);
                    glfwWindowHint(ContextVersionMinor, api.Version.MinorVersion);
                }
                // I profili esistono solo da OpenGL 3.2.
                bool profiles = api.API == ContextAPI.OpenGL &&
                    (api.Version.MajorVersion > 3 || (api.Version.MajorVersion == 3 && api.Version.MinorVersion >= 2));
                if (profiles)
                {
                    glfwWindowHint(OpenGLProfile, api.Profile == ContextProfile.Core ? OpenGLCoreProfile : OpenGLCompatProfile);
                    // macOS vuole il contesto core sempre "forward compatible".
                    bool forward = api.Flags.HasFlag(ContextFlags.ForwardCompatible) ||
                        (OperatingSystem.IsMacOS() && api.Profile == ContextProfile.Core);
                    glfwWindowHint(OpenGLForwardCompat, forward ? True : False);
                }
                glfwWindowHint(OpenGLDebugContext, api.Flags.HasFlag(ContextFlags.Debug) ? True : False);
                break;
            default:
                glfwWindowHint(ClientApi, NoApi);
                break;
        }
        if (_options.Samples is > 0) glfwWindowHint(Samples, _options.Samples.Value);
        // Nasce nascosta: la si mostra dopo averla messa al suo posto.
        glfwWindowHint(Visible, False);
        glfwWindowHint(Maximized, _options.WindowState == WindowState.Maximized ? True : False);

        var size = _options.Size;
        nint handle;
        fixed (byte* title = Utf8(_options.Title ?? ""))
            handle = glfwCreateWindow(Math.Max(1, size.X), Math.Max(1, size.Y), title, 0, 0);
        if (handle == 0)
            throw new PlatformException($"GLFW non crea la finestra ({api.API} {api.Version} {api.Profile}): " +
                                        (GlfwWindowing.LastError ?? "errore sconosciuto"));
        Handle = handle;
        GlfwWindowing.Add(this);
        _closing = false;
        _closingRaised = false;

        if (_options.WindowState != WindowState.Maximized)
            glfwSetWindowPos(handle, _options.Position.X, _options.Position.Y);
        glfwSetKeyCallback(handle, &OnKey);
        glfwSetCharCallback(handle, &OnChar);
        glfwSetMouseButtonCallback(handle, &OnMouseButton);
        glfwSetCursorPosCallback(handle, &OnCursorPos);
        glfwSetScrollCallback(handle, &OnScroll);
        glfwSetWindowSizeCallback(handle, &OnWindowSize);
        glfwSetFramebufferSizeCallback(handle, &OnFramebufferSize);
        glfwSetWindowFocusCallback(handle, &OnFocus);

        if (api.API is ContextAPI.OpenGL or ContextAPI.OpenGLES)
        {
            _context = new GlfwContext(this);
            glfwMakeContextCurrent(handle);
            glfwSwapInterval(_options.VSync ? 1 : 0);
        }
        if (_pendingIcons != null)
        {
            SetWindowIcon(_pendingIcons);
            _pendingIcons = null;
        }
        if (_options.IsVisible) glfwShowWindow(handle);
        if (_options.WindowState is WindowState.Minimized or WindowState.Fullscreen)
            WindowState = _options.WindowState;

        _clock.Restart();
        _lastUpdate = _lastRender = 0;
        Load?.Invoke();
    }

    /// <summary>
    /// Runs events, update and render one after another on every pass, with no pacing. Silk.NET's
    /// loop spaces updates and frames by its UpdatesPerSecond and FramesPerSecond options, and the
    /// WindowOptions of this stub has neither.
    /// </summary>
    public void Run()
    {
        Initialize();
        while (!IsClosing)
        {
            DoEvents();
            if (IsClosing) break;
            DoUpdate();
            if (IsClosing) break;
            DoRender();
        }
        Reset();
    }

    public void DoEvents()
    {
        // This stub always polls. Silk.NET waits for events instead when the view is event-driven.
        if (Handle != 0) GlfwWindowing.PollEvents();
    }

    public void DoUpdate()
    {
        if (Handle == 0) return;
        double now = Time, dt = now - _lastUpdate;
        _lastUpdate = now;
        Update?.Invoke(dt);
    }

    public void DoRender()
    {
        if (Handle == 0) return;
        double now = Time, dt = now - _lastRender;
        _lastRender = now;
        var previous = glfwGetCurrentContext();
        if (previous != Handle && _context != null) glfwMakeContextCurrent(Handle);
        try
        {
            Render?.Invoke(dt);
            if (Handle != 0 && _context != null) glfwSwapBuffers(Handle);
        }
        finally
        {
            // Chi disegna un'altra finestra da dentro il proprio Render ritrova il suo contesto.
            if (previous != 0 && previous != Handle && GlfwWindowing.IsAlive(previous))
                glfwMakeContextCurrent(previous);
        }
    }

    public void Close() => IsClosing = true;

    public void MakeCurrent()
    {
        if (Handle != 0 && _context != null) glfwMakeContextCurrent(Handle);
    }

    public void Reset()
    {
        if (Handle == 0) return;
        if (!_closingRaised)
        {
            _closingRaised = true;
            MakeCurrent();
            Closing?.Invoke();
            // Un gestore di Closing potrebbe aver già distrutto la finestra.
            if (Handle == 0) return;
        }
        var handle = Handle;
        if (glfwGetCurrentContext() == handle) glfwMakeContextCurrent(0);
        Handle = 0;
        _context = null;
        glfwDestroyWindow(handle);
        GlfwWindowing.Remove(handle);
        _clock.Stop();
    }

    public void Dispose() => Reset();

    public void SetWindowIcon(ReadOnlySpan<RawImage> icons)
    {
        if (Handle == 0)
        {
            _pendingIcons = icons.ToArray();
            return;
        }
        var images = new Image[icons.Length];
        var pins = new System.Buffers.MemoryHandle[icons.Length];
        try
        {
            for (int i = 0; i < icons.Length; i++)
            {
                pins[i] = icons[i].Pixels.Pin();
                images[i] = new Image { Width = icons[i].Width, Height = icons[i].Height, Pixels = (byte*)pins[i].Pointer };
            }
            // GLFW copia i pixel: dopo la chiamata si possono liberare. Dove l'icona non si può
            // mettere (Wayland) GLFW segnala solo un errore, che qui si ignora.
            fixed (Image* p = images) glfwSetWindowIcon(Handle, images.Length, icons.Length == 0 ? null : p);
        }
        finally
        {
            foreach (var pin in pins) pin.Dispose();
        }
    }

    /// <summary>Esegue <paramref name="action"/> col proprio contesto corrente, poi rimette quello di prima.</summary>
    void WithContext(Action action)
    {
        var previous = glfwGetCurrentContext();
        if (previous != Handle && _context != null) glfwMakeContextCurrent(Handle);
        try { action(); }
        finally
        {
            if (previous != Handle && GlfwWindowing.IsAlive(previous)) glfwMakeContextCurrent(previous);
        }
    }

    // ---- callback di GLFW, smistati alla finestra giusta ----

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnKey(nint win, int key, int scancode, int action, int mods) =>
        GlfwWindowing.Dispatch(win, w => w.RawKey?.Invoke(key, scancode, action, mods));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnChar(nint win, uint codepoint) =>
        GlfwWindowing.Dispatch(win, w => w.RawChar?.Invoke(codepoint));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnMouseButton(nint win, int button, int action, int mods) =>
        GlfwWindowing.Dispatch(win, w => w.RawMouseButton?.Invoke(button, action, mods));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnCursorPos(nint win, double x, double y) =>
        GlfwWindowing.Dispatch(win, w => w.RawCursorPos?.Invoke(x, y));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnScroll(nint win, double x, double y) =>
        GlfwWindowing.Dispatch(win, w => w.RawScroll?.Invoke(x, y));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnWindowSize(nint win, int width, int height) =>
        GlfwWindowing.Dispatch(win, w => w.Resize?.Invoke(new Vector2D<int>(width, height)));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnFramebufferSize(nint win, int width, int height) =>
        // Chi risponde di solito chiama glViewport: deve valere per il contesto di questa finestra.
        GlfwWindowing.Dispatch(win, w => w.WithContext(() => w.FramebufferResize?.Invoke(new Vector2D<int>(width, height))));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    static void OnFocus(nint win, int focused) =>
        GlfwWindowing.Dispatch(win, w => w.FocusChanged?.Invoke(focused != False));
}

/// <summary>Il contesto OpenGL di una finestra GLFW; trova le funzioni con glfwGetProcAddress.</summary>
internal sealed unsafe class GlfwContext(GlfwWindow window) : IGLContext
{
    public nint Handle => window.Handle;
    public IGLContextSource? Source => window;
    public bool IsCurrent => window.Handle != 0 && glfwGetCurrentContext() == window.Handle;

    public void MakeCurrent() => window.MakeCurrent();
    public void SwapBuffers() { if (window.Handle != 0) glfwSwapBuffers(window.Handle); }

    public void SwapInterval(int interval)
    {
        // glfwSwapInterval vale per il contesto corrente.
        var previous = glfwGetCurrentContext();
        MakeCurrent();
        glfwSwapInterval(interval);
        if (previous != window.Handle && GlfwWindowing.IsAlive(previous)) glfwMakeContextCurrent(previous);
    }

    public void Clear()
    {
        if (IsCurrent) glfwMakeContextCurrent(0);
    }

    public nint GetProcAddress(string proc, int? slot = null) =>
        TryGetProcAddress(proc, out var address, slot) ? address : throw new SymbolLoadingException(proc);

    public bool TryGetProcAddress(string proc, out nint addr, int? slot = null)
    {
        fixed (byte* name = Utf8(proc)) addr = glfwGetProcAddress(name);
        return addr != 0;
    }

    public void Dispose() { }
}

/// <summary>I riferimenti nativi della finestra: GLFW sempre, X11, Win32, Cocoa o Wayland secondo il sistema.</summary>
internal sealed unsafe class GlfwNativeWindow : INativeWindow
{
    public GlfwNativeWindow(nint handle)
    {
        Glfw = handle;
        Kind = NativeWindowFlags.Glfw;
        if (Get("glfwGetWin32Window") is var win32 && win32 != 0)
        {
            // This stub leaves the HDC and HInstance fields zero. Silk.NET's GLFW native window
            // fills them from the window handle.
            Win32 = (win32, 0, 0);
            Kind |= NativeWindowFlags.Win32;
        }
        else if (Get("glfwGetX11Window") is var x11 && x11 != 0)
        {
            var display = GetGlobal("glfwGetX11Display");
            X11 = (display, (nuint)x11);
            Kind |= NativeWindowFlags.X11;
        }
        else if (Get("glfwGetCocoaWindow") is var cocoa && cocoa != 0)
        {
            Cocoa = cocoa;
            Kind |= NativeWindowFlags.Cocoa;
        }
        else if (Get("glfwGetWaylandWindow") is var surface && surface != 0)
        {
            Wayland = (GetGlobal("glfwGetWaylandDisplay"), surface);
            Kind |= NativeWindowFlags.Wayland;
        }

        nint Get(string name)
        {
            var f = OptionalExport(name);
            return f != 0 ? ((delegate* unmanaged[Cdecl]<nint, nint>)f)(handle) : 0;
        }
    }

    static nint GetGlobal(string name)
    {
        var f = OptionalExport(name);
        return f != 0 ? ((delegate* unmanaged[Cdecl]<nint>)f)() : 0;
    }

    public NativeWindowFlags Kind { get; }
    public (nint Display, nuint Window)? X11 { get; }
    public nint? Cocoa { get; }
    public (nint Display, nint Surface)? Wayland { get; }
    public nint? WinRT => null;
    public (nint Window, uint Framebuffer, uint Colorbuffer, uint ResolveFramebuffer)? UIKit => null;
    public (nint Hwnd, nint HDC, nint HInstance)? Win32 { get; }
    public (nint Display, nint Window)? Vivante => null;
    public (nint Window, nint Surface)? Android => null;
    public nint? Glfw { get; }
    public nint? Sdl => null;
    public nint? DXHandle => null;
    public (nint? Display, nint? Surface)? EGL => null;
}

/// <summary>Un monitor visto da GLFW.</summary>
internal sealed unsafe class GlfwMonitor(nint handle, int index) : IMonitor
{
    public string Name => Marshal.PtrToStringUTF8((nint)glfwGetMonitorName(handle)) ?? "";
    public int Index => index;

    public VideoMode VideoMode
    {
        get
        {
            var mode = glfwGetVideoMode(handle);
            return mode == null ? default : new VideoMode(new Vector2D<int>(mode->Width, mode->Height), mode->RefreshRate);
        }
    }

    public Rectangle<int> Bounds
    {
        get
        {
            glfwGetMonitorPos(handle, out int x, out int y);
            var size = VideoMode.Resolution ?? default;
            return new Rectangle<int>(new Vector2D<int>(x, y), size);
        }
    }
}

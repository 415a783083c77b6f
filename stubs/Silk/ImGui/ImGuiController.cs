// Sostituto del pacchetto Silk.NET.OpenGL.Extensions.ImGui, che il registro NuGet non serve:
// collega ImGui (ImGui.NET) a una finestra del sostituto, ne riceve l'input e disegna con OpenGL 3.3 core.
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ImGuiNET;
using Silk.NET.Input;
using Silk.NET.Windowing;
using Silk.NET.Windowing.Glfw;
using ImGuiApi = ImGuiNET.ImGui;

namespace Silk.NET.OpenGL.Extensions.ImGui;

/// <summary>
/// Un contesto ImGui proprio per una finestra: raccoglie mouse, rotella, tasti, modificatori e
/// caratteri scritti, e a ogni <see cref="Render"/> disegna i dati di ImGui con un suo programma,
/// VAO, VBO/EBO e la texture dei font, rimettendo poi lo stato GL che ha toccato.
/// </summary>
public sealed unsafe class ImGuiController : IDisposable
{
    // Nomi e tipi di questi campi e dei metodi OnKeyDown/OnKeyUp contano: il programma li
    // raggiunge via reflection (dimensioni della finestra, tastiera, gestori dei tasti).
    private readonly GL _gl;
    private readonly IView _view;
    private readonly IInputContext _input;
    private readonly IKeyboard? _keyboard;
    private readonly IMouse? _mouse;
    private int _windowWidth;
    private int _windowHeight;

    // L'input arriva durante glfwPollEvents, quando il contesto ImGui corrente può essere di
    // un'altra finestra: si mette in coda e lo si passa a ImGui in Update, col contesto giusto.
    private readonly List<Action<ImGuiIOPtr>> _pending = new();
    private bool _ctrlL, _ctrlR, _shiftL, _shiftR, _altL, _altR, _superL, _superR;
    private bool _frameBegun;
    private bool _disposed;

    private uint _program, _vao, _vbo, _ebo, _fontTexture;
    private int _projLocation, _textureLocation;

    /// <summary>Il contesto ImGui di questo controller.</summary>
    public nint Context { get; }

    public ImGuiController(GL gl, IView view, IInputContext input) : this(gl, view, input, null) { }

    /// <param name="onConfigureIO">Chiamato col nuovo contesto corrente, prima di costruire la
    /// texture dei font: il posto per aggiungere font o cambiare opzioni di <c>ImGui.GetIO()</c>.</param>
    public ImGuiController(GL gl, IView view, IInputContext input, Action? onConfigureIO)
    {
        _gl = gl;
        _view = view;
        _input = input;
        var size = view.Size;
        _windowWidth = size.X;
        _windowHeight = size.Y;

        Context = ImGuiApi.CreateContext();
        ImGuiApi.SetCurrentContext(Context);
        ImGuiApi.StyleColorsDark();
        var io = ImGuiApi.GetIO();
        io.BackendFlags |= ImGuiBackendFlags.RendererHasVtxOffset | ImGuiBackendFlags.HasMouseCursors;
        // Gli appunti del sistema attraverso GLFW: Ctrl+V incolla nei campi di testo.
        if (view is GlfwWindow window)
        {
            io.ClipboardUserData = window.Handle;
            io.GetClipboardTextFn = (nint)(delegate* unmanaged[Cdecl]<nint, byte*>)&GetClipboard;
            io.SetClipboardTextFn = (nint)(delegate* unmanaged[Cdecl]<nint, byte*, void>)&SetClipboard;
        }
        onConfigureIO?.Invoke();
        if (io.Fonts.Fonts.Size == 0) io.Fonts.AddFontDefault();

        CreateDeviceObjects();

        _keyboard = input.Keyboards.Count > 0 ? input.Keyboards[0] : null;
        _mouse = input.Mice.Count > 0 ? input.Mice[0] : null;
        if (_keyboard != null)
        {
            // Per gruppo di metodi: chi li toglie con -= OnKeyDown li trova uguali.
            _keyboard.KeyDown += OnKeyDown;
            _keyboard.KeyUp += OnKeyUp;
            _keyboard.KeyChar += OnKeyChar;
        }
        if (_mouse != null)
        {
            _mouse.MouseDown += OnMouseDown;
            _mouse.MouseUp += OnMouseUp;
            _mouse.MouseMove += OnMouseMove;
            _mouse.Scroll += OnScroll;
        }
        view.Resize += OnResize;
        view.FocusChanged += OnFocusChanged;

        SetPerFrameData(1f / 60f);
        ImGuiApi.NewFrame();
        _frameBegun = true;
    }

    /// <summary>Rende corrente il contesto ImGui di questo controller.</summary>
    public void MakeCurrent() => ImGuiApi.SetCurrentContext(Context);

    /// <summary>Comincia un nuovo fotogramma ImGui (chiude quello precedente se non è stato disegnato).</summary>
    public void Update(float deltaSeconds)
    {
        ImGuiApi.SetCurrentContext(Context);
        if (_frameBegun) ImGuiApi.Render();
        SetPerFrameData(deltaSeconds);
        var io = ImGuiApi.GetIO();
        foreach (var e in _pending) e(io);
        _pending.Clear();
        if (_mouse != null && _view.IsInitialized)
        {
            // ImGui scarta la posizione se è uguale all'ultima ricevuta.
            var p = _mouse.Position;
            io.AddMousePosEvent(p.X, p.Y);
        }
        ImGuiApi.NewFrame();
        _frameBegun = true;
    }

    /// <summary>Chiude il fotogramma e lo disegna nel contesto GL corrente (quello della finestra).</summary>
    public void Render()
    {
        if (!_frameBegun) return;
        _frameBegun = false;
        ImGuiApi.SetCurrentContext(Context);
        ImGuiApi.Render();
        RenderDrawData(ImGuiApi.GetDrawData());
    }

    private void SetPerFrameData(float deltaSeconds)
    {
        var io = ImGuiApi.GetIO();
        // Letti ogni volta dai campi: il programma li riscrive via reflection.
        io.DisplaySize = new Vector2(_windowWidth, _windowHeight);
        if (_windowWidth > 0 && _windowHeight > 0)
        {
            var fb = _view.FramebufferSize;
            io.DisplayFramebufferScale = new Vector2(fb.X / (float)_windowWidth, fb.Y / (float)_windowHeight);
        }
        io.DeltaTime = deltaSeconds > 0f ? deltaSeconds : 1f / 60f;
    }

    // ---- input ----

    private void OnResize(Silk.NET.Maths.Vector2D<int> size)
    {
        _windowWidth = size.X;
        _windowHeight = size.Y;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static byte* GetClipboard(nint window) => GlfwNative.glfwGetClipboardString(window);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void SetClipboard(nint window, byte* text) => GlfwNative.glfwSetClipboardString(window, text);

    private void OnFocusChanged(bool focused) => _pending.Add(io => io.AddFocusEvent(focused));

    private void OnKeyDown(IKeyboard keyboard, Key key, int scancode) => OnKey(key, true);

    private void OnKeyUp(IKeyboard keyboard, Key key, int scancode) => OnKey(key, false);

    private void OnKey(Key key, bool down)
    {
        switch (key)
        {
            case Key.ControlLeft: _ctrlL = down; break;
            case Key.ControlRight: _ctrlR = down; break;
            case Key.ShiftLeft: _shiftL = down; break;
            case Key.ShiftRight: _shiftR = down; break;
            case Key.AltLeft: _altL = down; break;
            case Key.AltRight: _altR = down; break;
            case Key.SuperLeft: _superL = down; break;
            case Key.SuperRight: _superR = down; break;
        }
        bool ctrl = _ctrlL || _ctrlR, shift = _shiftL || _shiftR, alt = _altL || _altR, super = _superL || _superR;
        var mapped = MapKey(key);
        _pending.Add(io =>
        {
            io.AddKeyEvent(ImGuiKey.ImGuiMod_Ctrl, ctrl);
            io.AddKeyEvent(ImGuiKey.ImGuiMod_Shift, shift);
            io.AddKeyEvent(ImGuiKey.ImGuiMod_Alt, alt);
            io.AddKeyEvent(ImGuiKey.ImGuiMod_Super, super);
            // Un tasto che ImGui non conosce cambia solo i modificatori.
            if (mapped != ImGuiKey.None) io.AddKeyEvent(mapped, down);
        });
    }

    private void OnKeyChar(IKeyboard keyboard, char c) => _pending.Add(io => io.AddInputCharacterUTF16(c));

    private void OnMouseDown(IMouse mouse, MouseButton button) => OnMouseButton(button, true);

    private void OnMouseUp(IMouse mouse, MouseButton button) => OnMouseButton(button, false);

    private void OnMouseButton(MouseButton button, bool down)
    {
        // ImGui conosce cinque pulsanti: sinistro, destro, centrale e due laterali.
        int index = (int)button;
        if (index is >= 0 and < 5) _pending.Add(io => io.AddMouseButtonEvent(index, down));
    }

    private void OnMouseMove(IMouse mouse, Vector2 position) =>
        _pending.Add(io => io.AddMousePosEvent(position.X, position.Y));

    private void OnScroll(IMouse mouse, ScrollWheel wheel) =>
        _pending.Add(io => io.AddMouseWheelEvent(wheel.X, wheel.Y));

    private static ImGuiKey MapKey(Key key) => key switch
    {
        >= Key.A and <= Key.Z => ImGuiKey.A + (key - Key.A),
        >= Key.Number0 and <= Key.Number9 => ImGuiKey._0 + (key - Key.Number0),
        >= Key.F1 and <= Key.F12 => ImGuiKey.F1 + (key - Key.F1),
        >= Key.Keypad0 and <= Key.Keypad9 => ImGuiKey.Keypad0 + (key - Key.Keypad0),
        Key.Tab => ImGuiKey.Tab,
        Key.Left => ImGuiKey.LeftArrow,
        Key.Right => ImGuiKey.RightArrow,
        Key.Up => ImGuiKey.UpArrow,
        Key.Down => ImGuiKey.DownArrow,
        Key.PageUp => ImGuiKey.PageUp,
        Key.PageDown => ImGuiKey.PageDown,
        Key.Home => ImGuiKey.Home,
        Key.End => ImGuiKey.End,
        Key.Insert => ImGuiKey.Insert,
        Key.Delete => ImGuiKey.Delete,
        Key.Backspace => ImGuiKey.Backspace,
        Key.Space => ImGuiKey.Space,
        Key.Enter => ImGuiKey.Enter,
        Key.Escape => ImGuiKey.Escape,
        Key.ControlLeft => ImGuiKey.LeftCtrl,
        Key.ShiftLeft => ImGuiKey.LeftShift,
        Key.AltLeft => ImGuiKey.LeftAlt,
        Key.SuperLeft => ImGuiKey.LeftSuper,
        Key.ControlRight => ImGuiKey.RightCtrl,
        Key.ShiftRight => ImGuiKey.RightShift,
        Key.AltRight => ImGuiKey.RightAlt,
        Key.SuperRight => ImGuiKey.RightSuper,
        Key.Menu => ImGuiKey.Menu,
        Key.Apostrophe => ImGuiKey.Apostrophe,
        Key.Comma => ImGuiKey.Comma,
        Key.Minus => ImGuiKey.Minus,
        Key.Period => ImGuiKey.Period,
        Key.Slash => ImGuiKey.Slash,
        Key.Semicolon => ImGuiKey.Semicolon,
        Key.Equal => ImGuiKey.Equal,
        Key.LeftBracket => ImGuiKey.LeftBracket,
        Key.BackSlash => ImGuiKey.Backslash,
        Key.RightBracket => ImGuiKey.RightBracket,
        Key.GraveAccent => ImGuiKey.GraveAccent,
        Key.CapsLock => ImGuiKey.CapsLock,
        Key.ScrollLock => ImGuiKey.ScrollLock,
        Key.NumLock => ImGuiKey.NumLock,
        Key.PrintScreen => ImGuiKey.PrintScreen,
        Key.Pause => ImGuiKey.Pause,
        Key.KeypadDecimal => ImGuiKey.KeypadDecimal,
        Key.KeypadDivide => ImGuiKey.KeypadDivide,
        Key.KeypadMultiply => ImGuiKey.KeypadMultiply,
        Key.KeypadSubtract => ImGuiKey.KeypadSubtract,
        Key.KeypadAdd => ImGuiKey.KeypadAdd,
        Key.KeypadEnter => ImGuiKey.KeypadEnter,
        Key.KeypadEqual => ImGuiKey.KeypadEqual,
        _ => ImGuiKey.None,
    };

    // ---- oggetti GL e disegno ----

    private const string VertexSource = """
        #version 330 core
        layout (location = 0) in vec2 Position;
        layout (location = 1) in vec2 UV;
        layout (location = 2) in vec4 Color;
        uniform mat4 ProjMtx;
        out vec2 Frag_UV;
        out vec4 Frag_Color;
        void main()
        {
            Frag_UV = UV;
            Frag_Color = Color;
            gl_Position = ProjMtx * vec4(Position.xy, 0.0, 1.0);
        }
        """;

    private const string FragmentSource = """
        #version 330 core
        in vec2 Frag_UV;
        in vec4 Frag_Color;
        uniform sampler2D Texture;
        layout (location = 0) out vec4 Out_Color;
        void main()
        {
            Out_Color = Frag_Color * texture(Texture, Frag_UV.st);
        }
        """;

    private void CreateDeviceObjects()
    {
        _gl.GetInteger(GetPName.TextureBinding2D, out int lastTexture);
        _gl.GetInteger(GetPName.ArrayBufferBinding, out int lastArrayBuffer);
        _gl.GetInteger(GetPName.VertexArrayBinding, out int lastVertexArray);

        uint vs = CompileShader(ShaderType.VertexShader, VertexSource);
        uint fs = CompileShader(ShaderType.FragmentShader, FragmentSource);
        _program = _gl.CreateProgram();
        _gl.AttachShader(_program, vs);
        _gl.AttachShader(_program, fs);
        _gl.LinkProgram(_program);
        _gl.GetProgram(_program, ProgramPropertyARB.LinkStatus, out int linked);
        _gl.DetachShader(_program, vs);
        _gl.DetachShader(_program, fs);
        _gl.DeleteShader(vs);
        _gl.DeleteShader(fs);
        if (linked == 0)
            throw new InvalidOperationException("ImGuiController: link del programma fallito: " + _gl.GetProgramInfoLog(_program));
        _projLocation = _gl.GetUniformLocation(_program, "ProjMtx");
        _textureLocation = _gl.GetUniformLocation(_program, "Texture");

        _vbo = _gl.GenBuffer();
        _ebo = _gl.GenBuffer();
        _vao = _gl.GenVertexArray();
        _gl.BindVertexArray(_vao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);
        // L'EBO fa parte dello stato del VAO: legato qui, resta col VAO.
        _gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, _ebo);
        uint stride = (uint)sizeof(ImDrawVert);
        _gl.EnableVertexAttribArray(0);
        _gl.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, stride, (void*)0);
        _gl.EnableVertexAttribArray(1);
        _gl.VertexAttribPointer(1, 2, VertexAttribPointerType.Float, false, stride, (void*)8);
        _gl.EnableVertexAttribArray(2);
        _gl.VertexAttribPointer(2, 4, VertexAttribPointerType.UnsignedByte, true, stride, (void*)16);

        RecreateFontDeviceTexture();

        _gl.BindVertexArray((uint)lastVertexArray);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, (uint)lastArrayBuffer);
        _gl.BindTexture(TextureTarget.Texture2D, (uint)lastTexture);
    }

    private uint CompileShader(ShaderType type, string source)
    {
        uint shader = _gl.CreateShader(type);
        _gl.ShaderSource(shader, source);
        _gl.CompileShader(shader);
        _gl.GetShader(shader, ShaderParameterName.CompileStatus, out int ok);
        if (ok == 0)
            throw new InvalidOperationException($"ImGuiController: {type} non compila: {_gl.GetShaderInfoLog(shader)}");
        return shader;
    }

    /// <summary>Ricostruisce la texture dei font dall'atlante di ImGui (dopo averne aggiunti o cambiati).</summary>
    public void RecreateFontDeviceTexture()
    {
        ImGuiApi.SetCurrentContext(Context);
        var io = ImGuiApi.GetIO();
        io.Fonts.GetTexDataAsRGBA32(out nint pixels, out int width, out int height, out _);
        _gl.GetInteger(GetPName.TextureBinding2D, out int lastTexture);
        if (_fontTexture != 0) _gl.DeleteTexture(_fontTexture);
        _fontTexture = _gl.GenTexture();
        _gl.BindTexture(TextureTarget.Texture2D, _fontTexture);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        _gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        _gl.PixelStore(PixelStoreParameter.UnpackAlignment, 4);
        _gl.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
        _gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)width, (uint)height, 0,
            PixelFormat.Rgba, PixelType.UnsignedByte, (void*)pixels);
        io.Fonts.SetTexID((nint)_fontTexture);
        _gl.BindTexture(TextureTarget.Texture2D, (uint)lastTexture);
    }

    private void RenderDrawData(ImDrawDataPtr drawData)
    {
        int fbWidth = (int)(drawData.DisplaySize.X * drawData.FramebufferScale.X);
        int fbHeight = (int)(drawData.DisplaySize.Y * drawData.FramebufferScale.Y);
        if (fbWidth <= 0 || fbHeight <= 0 || drawData.CmdListsCount == 0) return;

        // Lo stato GL che si tocca viene salvato e rimesso alla fine.
        _gl.GetInteger(GetPName.ActiveTexture, out int lastActiveTexture);
        _gl.ActiveTexture(TextureUnit.Texture0);
        _gl.GetInteger(GetPName.CurrentProgram, out int lastProgram);
        _gl.GetInteger(GetPName.TextureBinding2D, out int lastTexture);
        _gl.GetInteger(GetPName.SamplerBinding, out int lastSampler);
        _gl.GetInteger(GetPName.ArrayBufferBinding, out int lastArrayBuffer);
        _gl.GetInteger(GetPName.VertexArrayBinding, out int lastVertexArray);
        Span<int> lastPolygonMode = stackalloc int[2];
        _gl.GetInteger(GetPName.PolygonMode, lastPolygonMode);
        Span<int> lastViewport = stackalloc int[4];
        _gl.GetInteger(GetPName.Viewport, lastViewport);
        Span<int> lastScissor = stackalloc int[4];
        _gl.GetInteger(GetPName.ScissorBox, lastScissor);
        _gl.GetInteger(GetPName.BlendSrcRgb, out int lastBlendSrcRgb);
        _gl.GetInteger(GetPName.BlendDstRgb, out int lastBlendDstRgb);
        _gl.GetInteger(GetPName.BlendSrcAlpha, out int lastBlendSrcAlpha);
        _gl.GetInteger(GetPName.BlendDstAlpha, out int lastBlendDstAlpha);
        _gl.GetInteger(GetPName.BlendEquationRgb, out int lastBlendEqRgb);
        _gl.GetInteger(GetPName.BlendEquationAlpha, out int lastBlendEqAlpha);
        bool lastBlend = _gl.IsEnabled(EnableCap.Blend);
        bool lastCull = _gl.IsEnabled(EnableCap.CullFace);
        bool lastDepth = _gl.IsEnabled(EnableCap.DepthTest);
        bool lastStencil = _gl.IsEnabled(EnableCap.StencilTest);
        bool lastScissorTest = _gl.IsEnabled(EnableCap.ScissorTest);
        bool lastPrimitiveRestart = _gl.IsEnabled(EnableCap.PrimitiveRestart);

        _gl.Enable(EnableCap.Blend);
        _gl.BlendEquation(BlendEquationModeEXT.FuncAdd);
        _gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.One, BlendingFactor.OneMinusSrcAlpha);
        _gl.Disable(EnableCap.CullFace);
        _gl.Disable(EnableCap.DepthTest);
        _gl.Disable(EnableCap.StencilTest);
        _gl.Enable(EnableCap.ScissorTest);
        _gl.Disable(EnableCap.PrimitiveRestart);
        _gl.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
        _gl.Viewport(0, 0, (uint)fbWidth, (uint)fbHeight);

        float l = drawData.DisplayPos.X, r = l + drawData.DisplaySize.X;
        float t = drawData.DisplayPos.Y, b = t + drawData.DisplaySize.Y;
        Span<float> projection =
        [
            2f / (r - l), 0f, 0f, 0f,
            0f, 2f / (t - b), 0f, 0f,
            0f, 0f, -1f, 0f,
            (r + l) / (l - r), (t + b) / (b - t), 0f, 1f,
        ];
        _gl.UseProgram(_program);
        _gl.Uniform1(_textureLocation, 0);
        _gl.UniformMatrix4(_projLocation, 1, false, projection);
        _gl.BindSampler(0, 0);
        _gl.BindVertexArray(_vao);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, _vbo);

        var clipOff = drawData.DisplayPos;
        var clipScale = drawData.FramebufferScale;
        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            var cmdList = drawData.CmdListsRange[n];
            _gl.BufferData(BufferTargetARB.ArrayBuffer, (nuint)(cmdList.VtxBuffer.Size * sizeof(ImDrawVert)),
                (void*)cmdList.VtxBuffer.Data, BufferUsageARB.StreamDraw);
            _gl.BufferData(BufferTargetARB.ElementArrayBuffer, (nuint)(cmdList.IdxBuffer.Size * sizeof(ushort)),
                (void*)cmdList.IdxBuffer.Data, BufferUsageARB.StreamDraw);
            for (int i = 0; i < cmdList.CmdBuffer.Size; i++)
            {
                var cmd = cmdList.CmdBuffer[i];
                // A draw command carrying a user callback is skipped here without drawing
                // anything, unlike the Silk.NET package, which throws NotImplementedException for
                // such a command.
                if (cmd.UserCallback != 0) continue; // nessun callback utente in questo programma
                var clip = cmd.ClipRect;
                float minX = (clip.X - clipOff.X) * clipScale.X, minY = (clip.Y - clipOff.Y) * clipScale.Y;
                float maxX = (clip.Z - clipOff.X) * clipScale.X, maxY = (clip.W - clipOff.Y) * clipScale.Y;
                if (maxX <= minX || maxY <= minY) continue;
                // GL ha l'origine in basso a sinistra.
                _gl.Scissor((int)minX, (int)(fbHeight - maxY), (uint)(maxX - minX), (uint)(maxY - minY));
                _gl.BindTexture(TextureTarget.Texture2D, (uint)cmd.TextureId);
                _gl.DrawElementsBaseVertex(PrimitiveType.Triangles, cmd.ElemCount, DrawElementsType.UnsignedShort,
                    (void*)(cmd.IdxOffset * sizeof(ushort)), (int)cmd.VtxOffset);
            }
        }

        _gl.UseProgram((uint)lastProgram);
        _gl.BindTexture(TextureTarget.Texture2D, (uint)lastTexture);
        _gl.BindSampler(0, (uint)lastSampler);
        _gl.ActiveTexture((TextureUnit)lastActiveTexture);
        _gl.BindVertexArray((uint)lastVertexArray);
        _gl.BindBuffer(BufferTargetARB.ArrayBuffer, (uint)lastArrayBuffer);
        _gl.BlendEquationSeparate((BlendEquationModeEXT)lastBlendEqRgb, (BlendEquationModeEXT)lastBlendEqAlpha);
        _gl.BlendFuncSeparate((BlendingFactor)lastBlendSrcRgb, (BlendingFactor)lastBlendDstRgb,
            (BlendingFactor)lastBlendSrcAlpha, (BlendingFactor)lastBlendDstAlpha);
        SetEnabled(EnableCap.Blend, lastBlend);
        SetEnabled(EnableCap.CullFace, lastCull);
        SetEnabled(EnableCap.DepthTest, lastDepth);
        SetEnabled(EnableCap.StencilTest, lastStencil);
        SetEnabled(EnableCap.ScissorTest, lastScissorTest);
        SetEnabled(EnableCap.PrimitiveRestart, lastPrimitiveRestart);
        _gl.PolygonMode(TriangleFace.FrontAndBack, (PolygonMode)lastPolygonMode[0]);
        _gl.Viewport(lastViewport[0], lastViewport[1], (uint)lastViewport[2], (uint)lastViewport[3]);
        _gl.Scissor(lastScissor[0], lastScissor[1], (uint)lastScissor[2], (uint)lastScissor[3]);
    }

    private void SetEnabled(EnableCap cap, bool on)
    {
        if (on) _gl.Enable(cap); else _gl.Disable(cap);
    }

    /// <summary>Libera gli oggetti GL (il contesto GL della finestra deve essere corrente) e il contesto ImGui.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_keyboard != null)
        {
            _keyboard.KeyDown -= OnKeyDown;
            _keyboard.KeyUp -= OnKeyUp;
            _keyboard.KeyChar -= OnKeyChar;
        }
        if (_mouse != null)
        {
            _mouse.MouseDown -= OnMouseDown;
            _mouse.MouseUp -= OnMouseUp;
            _mouse.MouseMove -= OnMouseMove;
            _mouse.Scroll -= OnScroll;
        }
        _view.Resize -= OnResize;
        _view.FocusChanged -= OnFocusChanged;

        _gl.DeleteBuffer(_vbo);
        _gl.DeleteBuffer(_ebo);
        _gl.DeleteVertexArray(_vao);
        _gl.DeleteTexture(_fontTexture);
        _gl.DeleteProgram(_program);

        var current = ImGuiApi.GetCurrentContext();
        ImGuiApi.DestroyContext(Context);
        // Se era corrente un altro contesto, resta quello.
        if (current != Context && current != 0) ImGuiApi.SetCurrentContext(current);
    }
}

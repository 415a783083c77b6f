/*
 * Part of GameApp that runs the video studio for a shot replay. DrawStudio opens the ImGui window
 * and calls StudioPanel. While an export is running (_rec set), StudioPanel shows only the status
 * and a cancel button. Otherwise it handles keyboard shortcuts and draws the playback buttons, the
 * speed slider, the timeline and the export and close buttons. DrawStudioTimeline maps the mouse x
 * position to a time between StudioStart and r.Duration, and lets the user drag camera keyframes,
 * the IN and OUT marks or the playhead. These methods share _studioT, _markIn, _markOut, _dragKey,
 * _dragMark, _studioPlaying and _clip.Cams, and CloseStudioWindow tears down the separate studio
 * window and its ImGui context.
 */
using System.Numerics;
using System.Reflection;
using Solvafen.Core.Geometry;
using Solvafen.Core.Lingue;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.OpenGL.Extensions.ImGui;
using Silk.NET.Windowing;
using Solvafen.Core;
using Solvafen.App.Studio;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using ImGuiNET;
using Solvafen.Core.Physics;

namespace Solvafen.App;

public sealed partial class GameApp : IDisposable
{
    /// <summary>
    /// Path colours at half alpha; OwnPath and OtherPath differ only in tint, and PathEdge is a
    /// fainter black.
    /// </summary>
    static readonly Vector4 OwnPath = new Vector4(1f, 1f, 1f, 0.50f);
    static readonly Vector4 OtherPath = new Vector4(1f, 0.93f, 0.45f, 0.50f);
    static readonly Vector4 PathEdge = new Vector4(0f, 0f, 0f, 0.30f);

    /// <summary>
    /// Computed once from the assembly's informational version, falling back to "0"; Split('+')[0]
    /// keeps only the text before the first '+', so a value of the form X+Y yields X.
    /// </summary>
    public static string AppVersion { get; } =
        (typeof(GameApp).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
         ?? "0").Split('+')[0];

    static readonly string UiFontPath = FindUiFont();

    /// <summary>
    /// Four positions at height 1, spread symmetrically about x = 0 with a gap of 0.71 between
    /// neighbours (-1.065 to -0.355 to 0.355 to 1.065).
    /// </summary>
    static readonly Vector3[] DefaultLights =
    {
        new Vector3(-1.065f, 1f, 0f),
        new Vector3(-0.355f, 1f, 0f),
        new Vector3(0.355f, 1f, 0f),
        new Vector3(1.065f, 1f, 0f),
    };

    static readonly Vector4 PanelBg = new Vector4(0.045f, 0.06f, 0.1f, 1f);
    static readonly Vector4 Brass = new Vector4(0.84f, 0.66f, 0.3f, 1f);
    static readonly Vector4 Ivory = new Vector4(0.95f, 0.92f, 0.84f, 1f);

    // Latino di base e Latin-1, Latin Extended-A, punteggiatura generale
    static readonly nint TextGlyphRanges = AllocRanges(new ushort[] { 0x0020, 0x00FF, 0x0100, 0x017F, 0x2010, 0x205E, 0 });

    /// <summary>
    /// Handles to private fields of ImGuiController looked up by name; either is null if no such
    /// field exists, and SetControllerSize then skips that dimension.
    /// </summary>
    static readonly FieldInfo? ControllerWidth = typeof(ImGuiController).GetField("_windowWidth", BindingFlags.Instance | BindingFlags.NonPublic);
    static readonly FieldInfo? ControllerHeight = typeof(ImGuiController).GetField("_windowHeight", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Returns at once when neither a studio window nor a studio controller exists. Otherwise the
    /// studio GL context is made current and the studio ImGui context selected before disposal, so
    /// the controller releases the studio's own resources rather than the main window's.
    /// </summary>
    void CloseStudioWindow()
    {
        var sw = _studioWindow;
        if (sw == null && _studioImgui == null)
        {
            return;
        }
        try
        {
            if (sw != null)
            {
                sw.MakeCurrent();
            }
            if (_studioImGuiContext != 0)
            {
                ImGui.SetCurrentContext(_studioImGuiContext);
            }
            _studioImgui?.Dispose();
            _studioInput?.Dispose();
            if (sw != null)
            {
                sw.Reset();
            }
            sw?.Dispose();
        }
        catch
        {
            // la finestra può essere già andata
        }
        // The fields are cleared outside the try, so even a failed teardown leaves the studio
        // marked closed, and a later call returns early.
        _studioWindow = null;
        _studioImgui = null;
        _studioInput = null;
        _studioGl = null;
        _studioImGuiContext = 0;
        // The main window's GL context and ImGui context are restored last, so drawing after this
        // call targets the main window again.
        _window.MakeCurrent();
        if (_mainImGuiContext != 0)
        {
            ImGui.SetCurrentContext(_mainImGuiContext);
        }
    }

    /// <summary>Aggiorna via reflection le dimensioni della finestra memorizzate nei campi privati
    /// dell'ImGuiController.</summary>
    static void SetControllerSize(ImGuiController c, Vector2D<int> size)
    {
        // A zero or negative size is ignored and the previously stored values stay.
        if (size.X <= 0 || size.Y <= 0)
            return;
        if (ControllerWidth != null)
        {
            // Convert.ChangeType converts the int to whatever numeric type the private field is
            // declared with before SetValue.
            ControllerWidth.SetValue(c, Convert.ChangeType(size.X, ControllerWidth.FieldType));
        }

        if (ControllerHeight != null)
        {
            ControllerHeight.SetValue(c, Convert.ChangeType(size.Y, ControllerHeight.FieldType));
        }
    }

    void DrawStudio()
    {
        var io = ImGui.GetIO();
        // The pivot (0.5, 1) anchors the window's bottom centre 10 px above the bottom edge of the
        // display; FirstUseEver applies this only until the user moves the window.
        ImGui.SetNextWindowPos(new Vector2(io.DisplaySize.X / 2, io.DisplaySize.Y - 10), ImGuiCond.FirstUseEver, new Vector2(0.5f, 1f));
        // The width is the smaller of the display width minus 40 and the scaled 1100; a height of
        // 0 lets ImGui size the window to its contents.
        ImGui.SetNextWindowSize(new Vector2(Math.Min(io.DisplaySize.X - 40, 1100f * S / 2.15f), 0f), ImGuiCond.FirstUseEver);
        // In esportazione la finestra è più trasparente: lo schermo resta visibile
        ImGui.SetNextWindowBgAlpha(_rec != null ? 0.30f : 0.80f);
        bool open = true;
        // The "###studio" suffix keeps the window ID fixed while the visible label is translated;
        // open turns false when the user clicks the close box.
        if (ImGui.Begin("Studio video###studio", ref open, ImGuiWindowFlags.NoCollapse))
        {
            StudioPanel();
        }

        // End must be called whatever Begin returned, so it sits outside the if; closing is
        // handled only after the window is finished.
        ImGui.End();
        if (!open)
        {
            CloseStudio();
        }
    }

    void StudioPanel()
    {
        // Without a replay the panel body stays empty.
        var r = _replay;
        if (r == null)
        {
            return;
        }
        // Scale factor for sizes in the panel; when BaseFontPx equals DefaultFontPx, k = 1 / 2.15
        // ≈ 0.465.
        float k = BaseFontPx / DefaultFontPx / 2.15f;
        if (_rec != null)
        {
            ImGui.Text(_studioStatus);
            if (ImGui.Button(L.T("Annulla")))
            {
                StopExport(L.T("Esportazione annullata"));
            }

            return;
        }

        // Scorciatoie da tastiera
        bool focus = ImGui.IsWindowFocused(ImGuiFocusedFlags.RootAndChildWindows);
        // Shortcuts act only while the studio window or one of its children has focus and no text
        // field is being typed into. Passing false as the repeat flag fires once per press, while
        // the arrow keys repeat as long as they are held.
        if (focus && !ImGui.GetIO().WantTextInput)
        {
            bool shift = ImGui.GetIO().KeyShift;
            if (ImGui.IsKeyPressed(ImGuiKey.K, false))
            {
                AddCamKey();
            }

            if (ImGui.IsKeyPressed(ImGuiKey.I, false))
            {
                _markIn = Math.Min(_studioT, MarkOut);  // mai oltre l'OUT
            }

            if (ImGui.IsKeyPressed(ImGuiKey.O, false))
            {
                _markOut = Math.Max(_studioT, MarkIn);  // mai prima dell'IN
            }

            if (ImGui.IsKeyPressed(ImGuiKey.Space, false))
            {
                TogglePreview();
            }

            if (ImGui.IsKeyPressed(ImGuiKey.LeftArrow))
            {
                // Shift makes each step 10 frames instead of 1.
                StepFrames(shift ? -10 : -1);
            }

            if (ImGui.IsKeyPressed(ImGuiKey.RightArrow))
            {
                StepFrames(shift ? 10 : 1);
            }

            if (ImGui.IsKeyPressed(ImGuiKey.Delete, false))
            {
                RemoveNearestKey();
            }

            if (ImGui.IsKeyPressed(ImGuiKey.PageUp, false))
            {
                JumpKey(-1);
            }

            if (ImGui.IsKeyPressed(ImGuiKey.PageDown, false))
            {
                JumpKey(1);
            }
        }

        if (ImGui.Button(_studioPlaying ? L.T("Stop (Spazio)") : L.T("Play (Spazio)")))
        {
            TogglePreview();
        }

        ImGui.SameLine();
        if (ImGui.Button(L.T("Riavvolgi")))
        {
            // Rewinding stops playback and puts the camera back to the keyframed view at IN.
            _studioT = MarkIn;      // si riavvolge all'IN
            _studioPlaying = false;
            CameraFromKeys();
        }

        ImGui.SameLine();
        if (ImGui.Button(L.T("< keyframe (PagSu)")))
        {
            JumpKey(-1);
        }

        ImGui.SameLine();
        if (ImGui.Button(L.T("keyframe > (PagGiù)")))
        {
            JumpKey(1);
        }

        ImGui.SameLine();
        ImGui.SetNextItemWidth(220f * k);
        // The logarithmic slider gives finer control at slow speeds; the lower bound is 0.02x.
        ImGui.SliderFloat("##velocita_studio", ref _studioSpeed, 0.02f, 1f, L.T("velocità") + " %.2fx", ImGuiSliderFlags.Logarithmic);
        NoteRowEnd();

        DrawStudioTimeline(r, k);
        if (ImGui.Button(L.T("Keyframe qui (K)")))
        {
            AddCamKey();
        }

        ImGui.SameLine();
        if (ImGui.Button(L.T("Togli il più vicino (Canc)")))
        {
            RemoveNearestKey();
        }

        NoteRowEnd();
        if (ImGui.Button(L.T("Esporta video")))
        {
            StartExport();
        }

        ImGui.SameLine();
        if (ImGui.Button(L.T("Chiudi (Ctrl+R)")))
        {
            // Only sets a flag; the window is not closed inside this frame's drawing.
            _studioCloseRequested = true;
        }

        NoteRowEnd();
        if (_studioStatus.Length > 0)
        {
            ImGui.TextWrapped(_studioStatus);
        }
    }

    /// <summary>Registra a riga finita la larghezza massima richiesta dalle righe del pannello.</summary>
    void NoteRowEnd()
    {
        // The row's extent is measured from the window's left edge to the right edge of the last
        // item, plus padding, and only the largest value seen is kept.
        _studioNeedW = MathF.Max(_studioNeedW, ImGui.GetItemRectMax().X - ImGui.GetWindowPos().X + ImGui.GetStyle().WindowPadding.X);
    }

    void DrawStudioTimeline(ShotReplay r, float k)
    {
        // The timeline takes the full available width and a height of 80 × k.
        Vector2 size = new Vector2(ImGui.GetContentRegionAvail().X, 80f * k);
        Vector2 p = ImGui.GetCursorScreenPos();
        // The invisible button captures the mouse, so the hover and active checks below refer to
        // the timeline.
        ImGui.InvisibleButton("##timeline_studio", size);
        // The span is at least 1e-6, so Px never divides by zero when the duration does not exceed
        // start.
        double start = StudioStart, span = Math.Max(r.Duration - start, 1e-6);  // può partire sotto zero
        // Map clamps to [start, start + span], while Px does no clamping. With start = -0.5, a
        // duration of 2 and a width of 500, span = 2.5, and a mouse 250 px in maps to -0.5 + 0.5 ×
        // 2.5 = 0.75 s.
        double Map(float x) => start + Math.Clamp((x - p.X) / size.X, 0f, 1f) * span;
        Vector2 m = ImGui.GetIO().MousePos;
        float Px(double t) => p.X + (float)((t - start) / span) * size.X;

        // Camere nella metà alta, IN/OUT nella metà bassa
        int hitKey = -1, hitMark = 0;
        float pick = 15f * k;      // raggio di aggancio
        if (ImGui.IsItemHovered() || ImGui.IsItemActive())
        {
            // In the lower half the nearer of IN and OUT is picked if it lies within the pick
            // radius; on a tie IN wins (1), otherwise OUT (2).
            if (m.Y >= p.Y + size.Y * 0.5f) // riga degli IN/OUT
            {
                float dIn = MathF.Abs(Px(MarkIn) - m.X), dOut = MathF.Abs(Px(MarkOut) - m.X);
                if (MathF.Min(dIn, dOut) < pick)
                {
                    hitMark = dIn <= dOut ? 1 : 2;
                }
            }
            else
            {
                // In the upper half the camera key closest to the mouse and strictly inside the
                // pick radius is picked.
                float bd = pick;
                for (int i = 0; i < _clip.Cams.Count; i++)
                {
                    float d = MathF.Abs(Px(_clip.Cams[i].T) - m.X);
                    if (d < bd)
                    {
                        bd = d;
                        hitKey = i;
                    }
                }
            }

            if (hitKey >= 0 || hitMark > 0 || _dragKey >= 0 || _dragMark > 0)
            {
                ImGui.SetMouseCursor(ImGuiMouseCursor.ResizeEW);
            }
        }

        if (ImGui.IsItemActivated())
        {
            // The target is fixed when the button is pressed and kept for the whole drag, even if
            // the mouse leaves the mark.
            _dragKey = hitKey;      // scelta alla pressione
            _dragMark = hitMark;
        }

        if (ImGui.IsItemActive())
        {
            // Any drag stops preview playback.
            _studioPlaying = false;
            if (_dragMark == 1)
            {
                _markIn = Math.Min(Map(m.X), MarkOut);
                _studioT = MarkIn;  // il playhead segue l'estremo agganciato
                CameraFromKeys();
            }
            else if (_dragMark == 2)
            {
                _markOut = Math.Max(Map(m.X), MarkIn);
                _studioT = MarkOut;  // il playhead segue l'estremo agganciato
                CameraFromKeys();
            }
            else if (_dragKey >= 0 && _dragKey < _clip.Cams.Count)
            {
                // MoveCam's return value replaces _dragKey, so the drag keeps following the moved
                // key by the index MoveCam reports.
                _dragKey = _clip.MoveCam(_dragKey, Map(m.X));
                _studioT = Map(m.X);
                ApplyCam(_clip.Cams[_dragKey]);
            }
            else
            {
                // Dragging on an empty spot scrubs the playhead.
                _studioT = Map(m.X);
                CameraFromKeys();
            }
        }
        else
        {
            // Releasing the mouse clears both drag targets.
            _dragKey = -1;
            _dragMark = 0;
        }

        // Disegno: traccia, tratto prima dello zero in ambra tenue, note di suono, camere,
        // ombra fuori da IN/OUT, IN/OUT, playhead.
        var dl = ImGui.GetWindowDrawList();
        dl.AddRectFilled(p, p + size, ImGui.GetColorU32(new Vector4(0.08f, 0.08f, 0.09f, 1f)), 4f * k);
        if (start < 0d)
        {
            // The part of the track before time zero is tinted amber.
            dl.AddRectFilled(p, new Vector2(Px(0d), p.Y + size.Y), ImGui.GetColorU32(new Vector4(0.20f, 0.14f, 0.08f, 1f)), 4f * k);
        }

        // Note di suono
        foreach (var (tn, cue) in r.Sounds)
        {
            // The colour is chosen by event name: ball hits yellow, cushion grey, pin events red,
            // anything else a faint grey.
            var col = cue.Event switch
            {
                "bilia_bilia" => new Vector4(1f, 0.85f, 0.3f, 0.9f),
                "bilia_sponda" => new Vector4(0.6f, 0.6f, 0.6f, 0.7f),
                "bilia_birillo" or "birillo_birillo" or "birillo_caduta" => new Vector4(0.95f, 0.35f, 0.3f, 0.9f),
                _ => new Vector4(0.8f, 0.8f, 0.8f, 0.5f),
            };
            // Sound ticks fill the bottom 30% of the track.
            dl.AddLine(new Vector2(Px(tn), p.Y + size.Y * 0.7f), new Vector2(Px(tn), p.Y + size.Y), ImGui.GetColorU32(col), 1.5f * k);
        }

        // Camere
        for (int i = 0; i < _clip.Cams.Count; i++)
        {
            // Keyframes are diamonds centred 14 × k below the top; they are drawn at size 11
            // instead of 8 when hovered or being dragged.
            var km = new Vector2(Px(_clip.Cams[i].T), p.Y + 14f * k);
            bool hot = i == hitKey || i == _dragKey;
            float kmSize = (hot ? 11 : 8) * k;
            dl.AddQuadFilled(km + new Vector2(0, -kmSize), km + new Vector2(kmSize, 0), km + new Vector2(0, kmSize), km + new Vector2(-kmSize, 0),
                ImGui.GetColorU32(hot ? new Vector4(1f, 0.92f, 0.45f, 1f) : new Vector4(0.96f, 0.77f, 0.1f, 1f)));
        }

        // Ombra fuori da IN/OUT
        double mIn = MarkIn, mOut = MarkOut;
        uint shade = ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.55f));
        // Everything before IN and after OUT is darkened with 55% black.
        if (mIn > start)
        {
            dl.AddRectFilled(p, new Vector2(Px(mIn), p.Y + size.Y), shade);
        }

        if (mOut < r.Duration)
        {
            dl.AddRectFilled(new Vector2(Px(mOut), p.Y), p + size, shade);
        }

        // IN e OUT in verde
        float bar = p.Y + size.Y;
        // g = 1 draws IN and g = 2 draws OUT, the same codes used by hitMark and _dragMark.
        for (int g = 1; g <= 2; g++)
        {
            bool hot = g == hitMark || g == _dragMark;
            uint col = ImGui.GetColorU32(hot ? new Vector4(0.55f, 1f, 0.6f, 1f) : new Vector4(0.3f, 0.85f, 0.4f, 1f));
            float x = Px(g == 1 ? mIn : mOut), s = (hot ? 15 : 12) * k;
            dl.AddLine(new Vector2(x, p.Y), new Vector2(x, bar), col, 1.5f * k);
            dl.AddTriangleFilled(new Vector2(x, bar - s), new Vector2(x - s * 0.8f, bar), new Vector2(x + s * 0.8f, bar), col);
        }

        // Playhead
        dl.AddLine(new Vector2(Px(_studioT), p.Y), new Vector2(Px(_studioT), p.Y + size.Y), ImGui.GetColorU32(new Vector4(1f, 1f, 1f, 0.9f)), 2f * k);
        // Shows the playhead time and the replay length in seconds to three decimals.
        dl.AddText(p + new Vector2(6f * k, size.Y - ImGui.GetFontSize() - 2f), ImGui.GetColorU32(new Vector4(1f, 1f, 1f, 0.6f)), $"{_studioT:0.000} s / {r.Duration:0.000} s");
    }

    /// <summary>
    /// Clears the held flag of the released button.
    /// </summary>
    void OnMouseButtonUp(IMouse mouse, MouseButton button)
    {
        if (button == MouseButton.Right)
        {
            _rightDown = false;
        }
        if (button == MouseButton.Middle)
        {
            _middleDown = false;
        }
        if (button == MouseButton.Left)
        {
            _leftDown = false;
        }
    }

    void OnMouseScroll(IMouse mouse, ScrollWheel wheel)
    {
        // With Ctrl held, the wheel zooms the UI by one step in the wheel's direction, and a zero
        // delta passes 0.
        if (CtrlDown())
        {
            ZoomUi(wheel.Y > 0f ? 1 : wheel.Y < 0f ? -1 : 0);
            return;
        }
        // The camera zooms only when ImGui is not using the mouse, no charge is in progress and
        // LicenseLocked is false.
        if (!ImGui.GetIO().WantCaptureMouse && !_charging && !LicenseLocked)
        {
            ZoomCamera(wheel.Y);
        }
    }

    static void SetStyleColor(ImGuiCol col, Vector4 v, RangeAccessor<Vector4> colors)
    {
        // The colour slot is addressed by the enum's integer value.
        colors[(int)col] = v;
    }

    internal static bool IsAreaLight(AssetCatalog.LightDef l)
    {
        // Only the types "disco" and "pannello" count as area lights.
        return l.Type is "disco" or "pannello";
    }

    /// <summary>
    /// Moves to the next table column and edits value × scale over 0..max, with a drag step of 2%
    /// of the current value and at least 0.0005. It only ever sets changed to true, never back to
    /// false, and returns the value still scaled.
    /// </summary>
    static float DragScaled(string id, double value, double scale, float max, string fmt, float width, ref bool changed)
    {
        ImGui.TableNextColumn();
        ImGui.SetNextItemWidth(width);
        float v = (float)(value * scale);
        if (ImGui.DragFloat(id, ref v, Math.Max(v * 0.02f, 0.0005f), 0f, max, fmt))
        {
            changed = true;
        }
        return v;
    }

    /// <summary>
    /// An assist path set under a key, holding for each ball its list of 3D points.
    /// </summary>
    private sealed record AssistPaths(string Key, (int Ball, Vector3[] Points)[] Paths);

    /// <summary>
    /// Saved app state; the camera, aim and cue-camera values are optional and default to null or
    /// false.
    /// </summary>
    private sealed record SavedApp(string Module, string Session, bool[] IsComputer, AiLevel[] Levels,
        float[]? Camera = null, float[]? Aim = null, bool CueCam = false);

    private sealed partial record SetupMemory(string Module, int[] Kinds, int[] Levels, bool Lag,
        Dictionary<string, int[]> Options, Dictionary<string, int> Targets,
        double? Humidity = null, double? Temperature = null, bool? HeatedSlate = null, double? Wear = null);
}

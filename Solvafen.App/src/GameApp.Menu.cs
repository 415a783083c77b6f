/*
 * Draws the in-game menu window and its tabs, plus a separate licence window that can take over
 * the screen while the program is unusable. Computer-level tuning goes through AiTuning and is
 * written back with SaveLevels on every edit, preset choice or reset. The language choice and the
 * per-game ball marks are kept in small files under the user's application-data folder; read and
 * write errors there are swallowed, so the game keeps its in-memory values. DrawLicense polls an
 * activation task once per frame and must keep running while the window is open, because that is
 * where the result is picked up.
 */
namespace Solvafen.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Lingue;
using ImGuiNET;

// The in-game menu: computer levels and their presets, the licence window,
// the language choice and the spin marks drawn on the balls.
public sealed partial class GameApp
{
    /// <summary>
    /// Builds the computer-levels tab: a preset picker, one row of sliders per AiLevel, and buttons
    /// to save, update, delete or reset presets.
    /// </summary>
    private void LevelsContent()
    {
        // Standard always sits at index 0 and the saved presets follow in case-insensitive order,
        // so the combo index maps straight back into this list.
        List<string> names = [Standard];
        names.AddRange(_presets.Keys.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase));
        // An active preset name that no longer exists gives IndexOf -1, which is clamped to 0 and
        // shows Standard.
        int selected = Math.Max(0, names.IndexOf(_activePreset));
        ImGui.SetNextItemWidth(320f * S / 2.15f * 1.6f);
        if (ImGui.Combo(L.T("Preset"), ref selected, names.ToArray(), names.Count))
        {
            _activePreset = names[selected];
            // Picking Standard loads the built-in defaults; any other name loads that preset's
            // stored values.
            AiTuning.Load(_activePreset == Standard ? AiTuning.Defaults() : _presets[_activePreset]);
            SaveLevels();
        }
        if (LevelsModified())
        {
            ImGui.SameLine();
            ImGui.TextColored(new Vector4(0.95f, 0.75f, 0.3f, 1f), L.T("(modificato)"));
        }
        ImGui.TextDisabled(L.T("Errori di esecuzione (più piccoli = più preciso). Fortuna: probabilità che un tiro sia fortunato;"));
        ImGui.TextDisabled(L.T("Riduzione: di quanto calano gli errori in quel tiro. Valgono per tutti i giochi."));
        ImGuiTableFlags flags = ImGuiTableFlags.SizingFixedFit | ImGuiTableFlags.Borders | ImGuiTableFlags.RowBg;
        if (ImGui.BeginTable("##livelli", 8, flags))
        {
            foreach (string header in new[]
            {
                L.T("Livello"), L.T("Direzione °"), L.T("Forza %"), L.T("Effetto (R)"),
                L.T("Inclinaz. °"), L.T("Lettura %"), L.T("Fortuna 0-1"), L.T("Riduzione %"),
            })
            {
                ImGui.TableSetupColumn(header);
            }
            ImGui.TableHeadersRow();
            // Each slider's width is tied to the UI scale S, so the table keeps its proportions
            // when the interface is scaled.
            float width = 92f * S / 2.15f;
            foreach (AiLevel level in Enum.GetValues<AiLevel>())
            {
                LevelTuning tuning = AiTuning.Get(level);
                ImGui.TableNextRow();
                ImGui.TableNextColumn();
                ImGui.Text(level.ToString());
                // The per-level ID scope lets every row reuse the same "##yaw", "##pow" and other
                // slider IDs without ImGui mixing up the rows.
                ImGui.PushID((int)level);
                bool changed = false;

                // Draws one slider in the next column and returns the value in display units,
                // multiplied by scale. It sets the captured changed flag, which then covers the
                // whole row.
                float Cell(string id, double value, double scale, float max, string format)
                {
                    ImGui.TableNextColumn();
                    ImGui.SetNextItemWidth(width);
                    float v = (float)(value * scale);
                    if (ImGui.SliderFloat(id, ref v, 0f, max, format))
                    {
                        changed = true;
                    }
                    return v;
                }

                float yaw = Cell("##yaw", tuning.YawErrorDeg, 1d, 10f, "%.4f");
                // Power and perception are shown as percentages and divided by 100 again when
                // saved. For example, a PowerError of 0.05 shows as 5.00, and the 0–50 range
                // allows up to 0.5.
                float power = Cell("##pow", tuning.PowerError, 100d, 50f, "%.2f");
                float tip = Cell("##tip", tuning.TipError, 1d, 0.5f, "%.4f");
                float elevation = Cell("##elev", tuning.ElevationErrorDeg, 1d, 10f, "%.4f");
                float perception = Cell("##perc", tuning.PerceptionError, 100d, 50f, "%.3f");
                ImGui.TableNextColumn();
                ImGui.SetNextItemWidth(width);
                float luck = (float)tuning.Luck;
                if (ImGui.SliderFloat("##luck", ref luck, 0f, 1f, "%.2f"))
                {
                    changed = true;
                }
                ImGui.TableNextColumn();
                ImGui.SetNextItemWidth(width);
                float reduction = (float)(tuning.LuckReduction * 100d);
                if (ImGui.SliderFloat("##red", ref reduction, 0f, 100f, "%.0f%%"))
                {
                    changed = true;
                }
                ImGui.PopID();
                // Any single edit rebuilds the whole LevelTuning from all seven slider values,
                // then saves at once. This happens on every frame the slider moves.
                if (changed)
                {
                    AiTuning.Set(level, new LevelTuning(yaw, power / 100f, tip, elevation,
                        perception / 100f, luck, reduction / 100f));
                    SaveLevels();
                }
            }
            ImGui.EndTable();
        }
        ImGui.Spacing();
        ImGui.SetNextItemWidth(200f * S / 2.15f * 1.6f);
        ImGui.InputTextWithHint("##nomepreset", L.T("nome del preset, es. Con mio figlio"), ref _presetNameInput, 40u);
        ImGui.SameLine();
        // The button is drawn first, so it always appears. The trimmed name must be non-empty and
        // must differ from Standard, and a name that already exists is overwritten.
        if (ImGui.Button(L.T("Salva come preset")) && _presetNameInput.Trim().Length > 0 && _presetNameInput.Trim() != Standard)
        {
            _activePreset = _presetNameInput.Trim();
            _presets[_activePreset] = AiTuning.All();
            SaveLevels();
        }
        // Update and delete only apply to a named preset, so they are hidden while Standard is
        // active.
        if (_activePreset != Standard)
        {
            ImGui.SameLine();
            if (ImGui.Button(L.T("Aggiorna preset")))
            {
                _presets[_activePreset] = AiTuning.All();
                SaveLevels();
            }
            ImGui.SameLine();
            if (ImGui.Button(L.T("Elimina preset")))
            {
                // Deleting drops the preset and falls back to the defaults, so the loaded values
                // never point to a preset that is gone.
                _presets.Remove(_activePreset);
                _activePreset = Standard;
                AiTuning.Load(AiTuning.Defaults());
                SaveLevels();
            }
        }
        ImGui.SameLine();
        // Resets to the defaults but leaves the saved presets as they are.
        if (ImGui.Button(L.T("Valori originali")))
        {
            _activePreset = Standard;
            AiTuning.Load(AiTuning.Defaults());
            SaveLevels();
        }
    }

    /// <summary>
    /// The whole game is treated as locked whenever the licence info says it is not usable.
    /// </summary>
    private bool LicenseLocked => !Licensing.Instance.Info.Usable;

    /// <summary>
    /// Loads the stored licence, starts the ping and heartbeat, then opens the licence window if
    /// there is a message to show or the licence is unusable.
    /// </summary>
    private void InitLicense()
    {
        Licensing licensing = Licensing.Instance;
        licensing.Load();
        licensing.StartPing();
        licensing.StartHeartbeat();
        string? pending = licensing.PendingMessage;
        if (pending != null)
        {
            _licMessage = pending;
            _licenseOpen = true;
        }
        if (LicenseLocked)
        {
            _licenseOpen = true;
        }
    }

    /// <summary>
    /// Opens the window on request with a clean state, so an old message or success flag is not
    /// shown again.
    /// </summary>
    private void OpenLicense()
    {
        _licenseOpen = true;
        _licMessage = "";
        _licOk = false;
    }

    private static bool LooksLikeEmail(string s)
    {
        s = s.Trim();
        int at = s.IndexOf('@');
        if (at > 0 && at == s.LastIndexOf('@') && s.IndexOf('.', at) > at + 1 && !s.EndsWith('.'))
        {
            return !s.Any(char.IsWhiteSpace);
        }
        return false;
    }

    /// <summary>
    /// Draws the licence window each frame. It also collects any finished activation task and, if
    /// the licence has become unusable, forces the window open.
    /// </summary>
    private void DrawLicense()
    {
        Licensing licensing = Licensing.Instance;
        var pending = _licPending;
        // The task is only read once it has completed, so the UI never blocks. A fault becomes a
        // logged message, and success restarts the heartbeat.
        if (pending != null && pending.IsCompleted)
        {
            if (pending.IsFaulted)
            {
                _licOk = false;
                _licMessage = L.T("Errore inatteso: {0}", pending.Exception?.GetBaseException().Message ?? "");
                Licensing.Log(_licMessage);
            }
            else
            {
                (bool ok, string message) = pending.Result;
                _licOk = ok;
                _licMessage = message;
                if (_licOk)
                {
                    licensing.StartHeartbeat();
                }
            }
            // Clearing the task re-enables the form and makes sure the result is handled only
            // once.
            _licPending = null;
        }

        bool locked = LicenseLocked;
        // When the licence becomes unusable while the window is closed, the menu is closed, any AI
        // work is cancelled and an online game is left before the window opens.
        if (locked && !_licenseOpen)
        {
            _licenseOpen = true;
            _licMessage = licensing.PendingMessage ?? "";
            _licOk = false;
            _menuOpen = false;
            CancelAi();
            if (_netInGame)
            {
                NetLeave();
            }
        }
        if (!locked && !_licenseOpen)
        {
            return;
        }

        float fontSize = ImGui.GetFontSize();
        // The window is 30 font sizes wide, but never wider than the display minus 40 pixels.
        float windowWidth = MathF.Min(30f * fontSize, ImGui.GetIO().DisplaySize.X - 40f);
        ImGui.SetNextWindowPos(ViewCenter, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(windowWidth, 0f), ImGuiCond.Always);
        ImGui.SetNextWindowBgAlpha(0.94f);
        bool open = true;
        ImGuiWindowFlags flags = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse
            | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings;
        // The text after "###" fixes the window ID, so a change of language does not turn it into
        // a new window.
        string title = L.T("Solvafen - licenza") + "###licenza";
        // While locked, the overload without the open flag is used, so the window has no close
        // button and cannot be dismissed.
        if (locked ? ImGui.Begin(title, flags) : ImGui.Begin(title, ref open, flags))
        {
            float inner = windowWidth - ImGui.GetStyle().WindowPadding.X * 2f;
            ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + inner);
            ImGui.TextColored(licensing.Info.Usable ? Brass : Ivory, licensing.Summary());
            ImGui.Spacing();
            if (locked)
            {
                ImGui.TextWrapped(L.T("Solvafen è in prova privata: si gioca solo su invito. Scrivi la mail che hai dato a Ettore e premi Attiva. Serve la connessione a internet solo questa volta."));
            }
            // Inputs are disabled for the frames an activation task is still pending.
            bool busy = _licPending != null;
            ImGui.BeginDisabled(busy);
            ImGui.SeparatorText(L.T("Ho un invito"));
            ImGui.SetNextItemWidth(inner);
            // Keyboard focus goes to the mail field only on the frame the locked window appears
            // with an empty field. Forcing focus every frame would take it from the other widgets.
            if (locked && !busy && _licEmail.Length == 0 && ImGui.IsWindowAppearing())
            {
                ImGui.SetKeyboardFocusHere();
            }
            bool entered = ImGui.InputTextWithHint("##licenza_mail", L.T("la tua mail"), ref _licEmail, 2048u,
                ImGuiInputTextFlags.EnterReturnsTrue);
            bool isEmail = LooksLikeEmail(_licEmail);
            // Besides a mail address, text starting with "PLIC1." is also accepted, and either
            // form goes to Activate.
            bool isCode = _licEmail.Trim().StartsWith("PLIC1.");
            ImGui.BeginDisabled(!isEmail && !isCode);
            // Pressing Enter only activates when the input is valid, which matches the disabled
            // state of the button.
            if (ImGui.Button(L.T("Attiva"), new Vector2(inner, 0f)) || entered && (isEmail || isCode))
            {
                _licPending = licensing.Activate(_licEmail);
                _licMessage = "";
            }
            ImGui.EndDisabled();
            // The warning only appears for non-empty text that is neither a mail nor a code.
            if (_licEmail.Trim().Length > 0 && !isEmail && !isCode)
            {
                ImGui.TextDisabled(L.T("! Non sembra un indirizzo mail."));
            }
            ImGui.EndDisabled();
            ImGui.Spacing();
            if (busy)
            {
                ImGui.TextDisabled(L.T("Attivazione in corso..."));
            }
            else if (_licMessage.Length > 0)
            {
                ImGui.TextColored(_licOk ? Brass : Ivory, (_licOk ? "" : "! ") + _licMessage);
            }
            ImGui.Spacing();
            ImGui.TextDisabled(L.T("A ogni avvio Solvafen dice al server delle licenze che è in uso: un codice anonimo di questo computer, la versione e il sistema. Mai le tue partite o i tuoi file."));
            ImGui.PopTextWrapPos();
            ImGui.Spacing();
            // A locked window only offers to quit. Otherwise the button reads "Gioca" after a
            // successful activation and "Chiudi" if not.
            if (locked)
            {
                if (ImGui.Button(L.T("Esci dal gioco")))
                {
                    _window.Close();
                }
            }
            else if (ImGui.Button(_licOk ? L.T("Gioca") : L.T("Chiudi")))
            {
                open = false;
            }
        }
        ImGui.End();
        // Both the title-bar close button and the button above clear open; only then is the window
        // marked closed.
        if (!open)
        {
            _licenseOpen = false;
        }
    }

    private static string LanguagePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "lingua.txt");

    /// <summary>
    /// Registers the translation sources, then uses the system language unless a saved choice
    /// exists. A file that cannot be read leaves the system language in place.
    /// </summary>
    public static void LoadLanguage()
    {
        L.AddSource(typeof(L).Assembly);
        L.AddSource(typeof(GameApp).Assembly);
        string code = L.SystemLanguage();
        try
        {
            if (File.Exists(LanguagePath))
            {
                code = File.ReadAllText(LanguagePath).Trim();
            }
        }
        catch
        {
        }
        L.Set(code);
    }

    // Korean and Japanese need glyphs the default font lacks; the font is
    // loaded at start-up, so switching to them takes effect on restart.
    private static bool NeedsScriptFont(string code) => code == "ko" || code == "ja";

    /// <summary>
    /// Shows the language picker. The shown choice is a language waiting for a restart if there is
    /// one; otherwise it is the current language.
    /// </summary>
    private void LanguageChoice()
    {
        IReadOnlyList<(string Code, string Name)> languages = L.Languages;
        string shown = _languageAtRestart ?? L.Current;
        int selected = Math.Max(0, languages.ToList().FindIndex(l => l.Code == shown));
        // Korean and Japanese, when their font is not the one loaded, get their code appended in
        // uppercase Latin letters.
        string[] labels = languages
            .Select(l => NeedsScriptFont(l.Code) && _scriptFontLanguage != l.Code
                ? l.Name + " (" + l.Code.ToUpperInvariant() + ")"
                : l.Name)
            .ToArray();
        // Picking the entry already shown does nothing, which avoids rewriting the file on every
        // frame.
        if (ImGui.Combo(L.T("Lingua"), ref selected, labels, labels.Length) && languages[selected].Code != shown)
        {
            string code = languages[selected].Code;
            // If the needed font is not loaded, the choice is only recorded for the next start.
            // Otherwise it is applied now and any pending restart choice is cleared.
            if (NeedsScriptFont(code) && _scriptFontLanguage != code)
            {
                _languageAtRestart = code;
            }
            else
            {
                _languageAtRestart = null;
                L.Set(code);
            }
            // The choice is written in both cases so that LoadLanguage picks it up at the next
            // start. Write errors are ignored.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LanguagePath)!);
                File.WriteAllText(LanguagePath, code);
            }
            catch
            {
            }
        }
        if (_languageAtRestart != null)
        {
            ImGui.TextColored(new Vector4(0.95f, 0.75f, 0.3f, 1f), L.T("La lingua cambia al prossimo avvio del gioco."));
        }
        if (_scriptFontMissing)
        {
            ImGui.TextColored(new Vector4(1f, 0.5f, 0.3f, 1f), L.T("Font con i caratteri di questa lingua non trovato (su Linux: Noto Sans CJK)."));
        }
    }

    /// <summary>
    /// Returns the first font file that exists, with the face index to use in it, or null if there
    /// is none. Windows paths are checked first, then several Linux locations, then macOS.
    /// </summary>
    private static (string Path, int Face)? FindScriptFont(string code)
    {
        // In the shared Noto collection files, Korean uses face 1 and Japanese uses face 0; every
        // other candidate uses face 0.
        int face = code == "ko" ? 1 : 0;
        (string Path, int Face)[] windows = code == "ko"
            ? [(@"C:\Windows\Fonts\malgun.ttf", 0)]
            : [(@"C:\Windows\Fonts\YuGothM.ttc", 0), (@"C:\Windows\Fonts\meiryo.ttc", 0), (@"C:\Windows\Fonts\msgothic.ttc", 0)];
        (string Path, int Face)[] candidates =
        [
            .. windows,
            ("/usr/share/fonts/noto-cjk/NotoSansCJK-Regular.ttc", face),
            ("/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc", face),
            ("/usr/share/fonts/google-noto-cjk/NotoSansCJK-Regular.ttc", face),
            ("/usr/share/fonts/noto/NotoSansCJK-Regular.ttc", face),
            (code == "ko" ? "/System/Library/Fonts/AppleSDGothicNeo.ttc" : "/System/Library/Fonts/ヒラギノ角ゴシック W3.ttc", 0),
        ];
        foreach ((string path, int index) in candidates)
        {
            if (File.Exists(path))
            {
                return (path, index);
            }
        }
        return null;
    }

    /// <summary>
    /// Copies the glyph ranges into unmanaged memory, two bytes per entry, and returns the pointer.
    /// Nothing here frees it, so the caller owns the block and its lifetime.
    /// </summary>
    private static nint AllocRanges(ushort[] ranges)
    {
        nint memory = Marshal.AllocHGlobal(ranges.Length * 2);
        Marshal.Copy(Array.ConvertAll(ranges, r => (short)r), 0, memory, ranges.Length);
        return memory;
    }

    /// <summary>
    /// The order matches the BallMarks Style values 0, 1 and 2, which the combo index uses
    /// directly.
    /// </summary>
    private static string[] MarkStyles => [L.T("Nessuno"), L.T("Cerchietti"), L.T("Striscette")];

    private static string MarksPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solvafen", "segni_bilie.json");

    /// <summary>
    /// Games with no saved entry get style 1 with diameter 5.
    /// </summary>
    private BallMarks MarksFor(string moduleId) => _marks.GetValueOrDefault(moduleId) ?? new BallMarks(1, 5f);

    /// <summary>
    /// Loads the saved marks, clamping Style to 0–2 and Diameter to 2–12 so a hand-edited file
    /// cannot push the sliders or the shader out of range. Any error leaves the defaults in place.
    /// </summary>
    private void LoadMarks()
    {
        try
        {
            if (!File.Exists(MarksPath))
            {
                return;
            }
            Dictionary<string, BallMarks> stored =
                JsonSerializer.Deserialize<Dictionary<string, BallMarks>>(File.ReadAllText(MarksPath)) ?? new();
            foreach ((string id, BallMarks marks) in stored)
            {
                _marks[id] = marks with
                {
                    Style = Math.Clamp(marks.Style, 0, 2),
                    Diameter = Math.Clamp(marks.Diameter, 2f, 12f),
                };
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes every game's marks at once, creating the folder if needed. Failures are ignored.
    /// </summary>
    private void SaveMarks()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MarksPath)!);
            File.WriteAllText(MarksPath, JsonSerializer.Serialize(_marks));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends one ball's mark settings to the shader. Balls with numbers always get style 0.
    /// </summary>
    private void SetBallMarks(int ball)
    {
        BallMarks marks = MarksFor(_session.Module.Id);
        int style = _session.Visuals.Numbered(ball) ? 0 : marks.Style;
        // half is half the diameter over the ball radius, which is the sine of the mark's angular
        // half-size. For example, Diameter 5 and Radius 0.025 give 5/2000/0.025 = 0.1, so angle ≈
        // 0.1002, the inner cosine is ≈ 0.99499 and the outer cosine (at 1.12 × angle) is ≈
        // 0.99371. The clamp keeps the angle below 30°.
        float half = Math.Clamp(marks.Diameter / 2000f / (float)_session.Sim.BallSpec.Radius, 0.01f, 0.5f);
        float angle = MathF.Asin(half);
        _shader.Set("uMarkStyle", style);
        _shader.Set("uMarkHalf", half);
        _shader.Set("uMarkCosInner", MathF.Cos(angle));
        _shader.Set("uMarkCosOuter", MathF.Cos(angle * 1.12f));
    }

    /// <summary>
    /// Lists each available game with its mark style and diameter. The current game is highlighted,
    /// and every change is saved at once.
    /// </summary>
    private void BallMarksContent()
    {
        ImGui.TextDisabled(L.T("Per vedere come gira la bilia. Le bilie con i numeri non li hanno mai."));
        if (!ImGui.BeginTable("##segni", 3, ImGuiTableFlags.SizingStretchProp))
        {
            return;
        }
        ImGui.TableSetupColumn("Gioco", ImGuiTableColumnFlags.WidthStretch, 1.2f);
        ImGui.TableSetupColumn("Segni", ImGuiTableColumnFlags.WidthStretch, 1f);
        ImGui.TableSetupColumn("Diametro", ImGuiTableColumnFlags.WidthStretch, 1.4f);
        foreach (IGameModule module in GameCatalog.Modules.Where(x => x.Available))
        {
            BallMarks marks = MarksFor(module.Id);
            ImGui.PushID(module.Id);
            ImGui.TableNextRow();
            ImGui.TableNextColumn();
            ImGui.AlignTextToFramePadding();
            if (module.Id == _session.Module.Id)
            {
                ImGui.TextColored(new Vector4(0.96f, 0.77f, 0.1f, 1f), module.Name);
            }
            else
            {
                ImGui.Text(module.Name);
            }
            ImGui.TableNextColumn();
            int style = marks.Style;
            ImGui.SetNextItemWidth(-1f);
            bool styleChanged = ImGui.Combo("##stile", ref style, MarkStyles, MarkStyles.Length);
            ImGui.TableNextColumn();
            float diameter = marks.Diameter;
            ImGui.SetNextItemWidth(-1f);
            // The diameter slider is greyed out for style 0, which draws no marks.
            ImGui.BeginDisabled(style == 0);
            // The non-short-circuit '|' makes sure the slider is still drawn on a frame where the
            // combo changed.
            bool changed = styleChanged | ImGui.SliderFloat("##diametro", ref diameter, 2f, 12f,
                style == 2 ? L.T("larghezza %.1f mm") : L.T(""));
            ImGui.EndDisabled();
            if (changed)
            {
                _marks[module.Id] = new BallMarks(style, diameter);
                SaveMarks();
            }
            ImGui.PopID();
        }
        ImGui.EndTable();
    }

    /// <summary>
    /// Rebuilt on each access, so labels follow the current language and the Sviluppo tab appears
    /// only while DevEnabled is true.
    /// </summary>
    private static (MenuTab Tab, string Label)[] MenuTabs
    {
        get
        {
            List<(MenuTab, string)> tabs =
            [
                (MenuTab.Partita, L.T("Partita")),
                (MenuTab.Computer, L.T("Computer")),
                (MenuTab.Tavolo, L.T("Tavolo e sala")),
                (MenuTab.Aiuti, L.T("Aiuti e vista")),
                (MenuTab.Impostazioni, L.T("Impostazioni")),
                (MenuTab.Comandi, L.T("Comandi")),
            ];
            tabs.AddRange(DevEnabled ? [(MenuTab.Sviluppo, L.T("Sviluppo"))] : Array.Empty<(MenuTab, string)>());
            return tabs.ToArray();
        }
    }

    /// <summary>
    /// Does nothing while the new-game setup is open. With no tab given it toggles the menu. Asking
    /// for the tab already open closes the menu; any other tab is opened.
    /// </summary>
    private void ToggleMenu(MenuTab? tab)
    {
        if (_setupOpen)
        {
            return;
        }
        if (tab is not MenuTab wanted)
        {
            _menuOpen = !_menuOpen;
            return;
        }
        if (_menuOpen && _menuTab == wanted)
        {
            _menuOpen = false;
            return;
        }
        _menuTab = wanted;
        _menuOpen = true;
    }

    /// <summary>
    /// Dims the whole screen, then draws a centred menu window sized from S but capped to the
    /// display. A tab column sits on the left and the tab's content on the right, above four fixed
    /// buttons.
    /// </summary>
    private void DrawMenu()
    {
        ImGuiIOPtr io = ImGui.GetIO();
        ImGui.GetBackgroundDrawList().AddRectFilled(Vector2.Zero, io.DisplaySize,
            ImGui.GetColorU32(new Vector4(0f, 0f, 0f, 0.35f)));
        ImGui.SetNextWindowPos(io.DisplaySize / 2f, ImGuiCond.Always, new Vector2(0.5f, 0.5f));
        ImGui.SetNextWindowSize(new Vector2(MathF.Min(760f * S, io.DisplaySize.X * 0.94f),
            MathF.Min(600f * S, io.DisplaySize.Y * 0.86f)), ImGuiCond.Always);
        ImGuiWindowFlags flags = ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoMove | ImGuiWindowFlags.NoCollapse
            | ImGuiWindowFlags.NoSavedSettings;
        // The close button writes straight into _menuOpen. ImGui requires End even when Begin
        // returns false.
        if (!ImGui.Begin(L.T("Menu###menu"), ref _menuOpen, flags))
        {
            ImGui.End();
            return;
        }
        ImGuiStylePtr style = ImGui.GetStyle();
        // Height is reserved at the bottom for the row of buttons, and both child panes take their
        // height from it.
        float footer = ImGui.GetFrameHeight() * 1.5f + style.ItemSpacing.Y * 3f;
        ImGui.BeginChild("##schede", new Vector2(130f * S, -footer));
        foreach ((MenuTab tab, string label) in MenuTabs)
        {
            if (ImGui.Selectable(label, _menuTab == tab, ImGuiSelectableFlags.None,
                new Vector2(0f, ImGui.GetFrameHeight() * 1.2f)))
            {
                _menuTab = tab;
            }
        }
        ImGui.EndChild();
        ImGui.SameLine();
        ImGui.BeginChild("##contenuto", new Vector2(0f, -footer));
        ImGui.SeparatorText(MenuTabs.First(x => x.Tab == _menuTab).Label);
        switch (_menuTab)
        {
            case MenuTab.Partita:
                PartitaContent();
                break;
            case MenuTab.Computer:
                LevelsContent();
                break;
            case MenuTab.Tavolo:
                EnvironmentContent();
                break;
            case MenuTab.Aiuti:
                AidsContent();
                break;
            case MenuTab.Impostazioni:
                SettingsContent();
                break;
            case MenuTab.Comandi:
                HelpContent();
                break;
            case MenuTab.Sviluppo:
                DevContent();
                break;
        }
        ImGui.EndChild();
        ImGui.Separator();
        // The four buttons split the width left after the three gaps between them.
        float buttonWidth = (ImGui.GetContentRegionAvail().X - style.ItemSpacing.X * 3f) / 4f;
        Vector2 buttonSize = new(buttonWidth, ImGui.GetFrameHeight() * 1.5f);
        if (ImGui.Button(L.T("Riprendi (Esc)"), buttonSize))
        {
            _menuOpen = false;
        }
        ImGui.SameLine();
        if (ImGui.Button(_paused ? L.T("Riprendi il tempo (P)") : L.T("Pausa (P)"), buttonSize))
        {
            TogglePause();
        }
        ImGui.SameLine();
        // Starting a new game first cancels AI work and leaves any online game, then swaps the
        // menu for the setup screen.
        if (ImGui.Button(L.T("Nuova partita"), buttonSize))
        {
            CancelAi();
            if (_netInGame)
            {
                NetLeave();
            }
            _setupOpen = true;
            _menuOpen = false;
        }
        ImGui.SameLine();
        if (ImGui.Button(L.T("Salva ed esci (F5)"), buttonSize))
        {
            SaveAndExit();
        }
        ImGui.End();
    }

    /// <summary>
    /// Gives a read-only name to the flag for being in an online game.
    /// </summary>
    private bool Online => _netInGame;
}

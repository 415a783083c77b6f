/*
 * Draws, once per frame in ImGui's immediate mode, the menu tabs for the match, help, environment,
 * ball physics and settings, plus the shot widgets for cue elevation, hand throwing and tip
 * offset. The methods read the current session and shared fields such as _session, _physics,
 * _environment, _tip, _elevation, _power and _releaseHeight, and write the user's edits straight
 * back into them. While a network match runs (_netInGame), the player, cloth and physics controls
 * are drawn disabled. Special actions run locally and then go to the peer as an index. The shot
 * widgets size themselves by S * _widgetScale and draw through the window draw list on top of an
 * InvisibleButton that captures mouse drags.
 */
using ImGuiNET;
using Solvafen.App.Audio;
using Solvafen.Core.Games;
using Solvafen.Core.Games.Ai;
using Solvafen.Core.Net;
using Solvafen.Core.Lingue;
using Solvafen.Core.Physics;
using System.Linq;
using System.Numerics;

namespace Solvafen.App;

/// <summary>
/// Interfaccia e input del gioco: pannelli ImGui del menu, widget di tiro, panno e fisica regolabili.
/// </summary>
public sealed partial class GameApp : IDisposable
{
    /// <summary>Contenuto della scheda Partita.</summary>
    private void PartitaContent()
    {
        // Read once into a local, so the rest of this frame keeps using the same session object
        // even after StartSession runs below.
        var session = _session;

        // Unavailable modules stay in the list with a suffix, so each combo index still matches
        // its position in GameCatalog.Modules.
        string[] names = [.. GameCatalog.Modules.Select(m => m.Available ? m.Name : m.Name + L.T(" (in arrivo)"))];
        // The combo edits a copy, and only an available, different choice starts a session.
        // Picking an unavailable entry leaves _moduleIndex unchanged, so the combo shows the old
        // game again on the next frame.
        int moduleIdx = _moduleIndex;
        if (ImGui.Combo(L.T("Gioco"), ref moduleIdx, names, names.Length)
            && GameCatalog.Modules[moduleIdx].Available && moduleIdx != _moduleIndex)
            StartSession(moduleIdx);

        // Each option round-trips through Get and Set every frame, so the combo always shows the
        // option's current value.
        foreach (var opt in session.Options)
        {
            int value = opt.Get();
            if (ImGui.Combo(opt.Label, ref value, opt.Choices, opt.Choices.Length))
                opt.Set(value);
        }

        int target = session.TargetScore;
        // The field appears only when the module allows editing; it steps by 50, and any value
        // below 10 is stored as 10, so typing 3 gives 10.
        if (session.TargetScoreEditable && ImGui.InputInt(L.T("Traguardo"), ref target, 50))
            session.TargetScore = Math.Max(10, target);
        if (ImGui.Button(L.T("Nuova partita")))
        {
            // Any pending computer move is cancelled and a network match is left before the setup
            // dialog replaces the menu.
            CancelAi();
            if (_netInGame) NetLeave();
            _setupOpen = true;
            _menuOpen = false;
        }

        ImGui.SeparatorText(L.T("Giocatori"));
        if (_netInGame) ImGui.TextDisabled(L.T("In rete chi gioca non si cambia durante la partita."));
        // Must stay paired with EndDisabled after the loop, or ImGui's disabled stack is left
        // unbalanced.
        ImGui.BeginDisabled(_netInGame);   // in rete chi gioca non si cambia durante la partita
        string[] kinds = [L.T("Giocatore"), L.T("Computer")];
        string[] levels = LevelNames;
        for (int p = 0; p < 2; p++)
        {
            // PushID(p) keeps the "##kind" and "##level" IDs distinct between the two rows.
            ImGui.PushID(p);
            int kind = _isComputer[p] ? 1 : 0;
            // The kind combo takes 42% of the row; the level combo then takes 62% of what is left
            // after SameLine.
            ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.42f);
            if (ImGui.Combo("##kind", ref kind, kinds, kinds.Length))
            {
                _isComputer[p] = kind == 1;
                // The setup fields are kept in step with the live choice.
                _setupKind[p] = kind;  CancelAi();   // un cambio di chi gioca azzera un pensiero in corso
            }
            ImGui.SameLine();
            if (_isComputer[p])
            {
                // The combo index is the AiLevel numeric value, so LevelNames must follow the
                // enum's order.
                int lv = (int)_aiLevel[p];
                ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.62f);
                if (ImGui.Combo("##level", ref lv, levels, levels.Length))
                { _aiLevel[p] = (AiLevel)lv;  _setupLevel[p] = lv; }
                ImGui.SameLine();
            }
            // The first player is always off-white and the second uses the module's
            // SecondPlayerColor; the shot widgets use the same pair to colour the cue ball.
            ImGui.TextColored(p == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1f) : session.Visuals.SecondPlayerColor,
                session.PlayerNames[p]);
            ImGui.PopID();
        }
        ImGui.EndDisabled();

        if (ImGui.SmallButton(L.T("Livelli del computer e fortuna...")))
            _menuTab = MenuTab.Computer;
        // Shown only once a computer shot has produced a non-empty description.
        if (_lastAiDescription.Length > 0)
            ImGui.TextDisabled(L.T("Ultimo tiro del computer: ") + _lastAiDescription);

        ImGui.SeparatorText(L.T("Punteggio"));
        for (int p = 0; p < 2; p++)
        {
            var color = p == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1f) : session.Visuals.SecondPlayerColor;
            // The arrow marks the player to move and is dropped once the game is over; the name is
            // left-padded to 8 characters and the score right-aligned in 4.
            string arrow = session.CurrentPlayer == p && session.Phase != GamePhase.GameOver ? "> " : "   ";
            ImGui.TextColored(color, $"{arrow}{session.PlayerNames[p],-8} {session.Scores[p],4}");
        }
        // Winner is a nullable player index and is shown only when set.
        if (session.Winner is { } w)
            ImGui.TextColored(new Vector4(0.4f, 1f, 0.4f, 1f), L.T("Vince {0}!", session.PlayerNames[w]));

        // A module hint, when present, replaces the generic text for the phase.
        if (session.Hint is { } hint)
            ImGui.TextWrapped(hint);
        else
            ImGui.Text(session.Phase switch
            {
                GamePhase.PlacingBall => session.IsAcchito
                    ? L.T("Acchito: posiziona la bianca nel quadrato inferiore")
                    : L.T("Bilia libera: posiziona la bilia (click sul panno)"),
                GamePhase.Aiming => L.T("Mira, regola la forza nel pannello e premi Spazio"),
                GamePhase.Rolling => L.T("Bilie in movimento... (F = salta)"),
                _ => L.T("Partita terminata"),
            });

        // Buttons are hidden while NetBlocksInput holds. A click runs the action locally and then
        // sends only its position in SpecialActions to the peer.
        for (int i = 0; i < session.SpecialActions.Count; i++)
            if (!NetBlocksInput && ImGui.Button(session.SpecialActions[i].Label))
            {
                session.SpecialActions[i].Run();
                NetSend(new NetMessage { Type = "g.special", Index = i });
            }

        if (session.LastResult is { } last)
        {
            ImGui.SeparatorText(L.T("Ultimo tiro"));
            foreach (var line in last.Notes) ImGui.BulletText(line);
        }

        if (ImGui.CollapsingHeader(L.T("Storico")))
        {
            // A child region with a fixed height of 160 * S scrolls the history, walked from its
            // last entry back to its first.
            ImGui.BeginChild("storico", new Vector2(0f, 160f * S));
            foreach (var line in session.History.Reverse())
                ImGui.TextWrapped(line);
            ImGui.EndChild();
        }
    }

    /// <summary>Contenuto del pannello Aiuto.</summary>
    private void HelpContent()
    {
        // Opens a two-column table with a fixed key column of 200 * S and a stretching action
        // column. It returns false when BeginTable fails, and callers call EndTable only inside
        // the if.
        bool Table(string id)
        {
            if (!ImGui.BeginTable(id, 2)) return false;
            ImGui.TableSetupColumn("tasto", ImGuiTableColumnFlags.WidthFixed, 200f * S);
            ImGui.TableSetupColumn("azione", ImGuiTableColumnFlags.WidthStretch);
            return true;
        }
        // Writes one row: the key in amber in column 0 and the wrapped action text in column 1.
        void Row(string key, string action)
        {
            ImGui.TableNextRow();
            ImGui.TableSetColumnIndex(0);
            ImGui.TextColored(new Vector4(0.95f, 0.8f, 0.3f, 1f), key);
            ImGui.TableSetColumnIndex(1);
            ImGui.TextWrapped(action);
        }

        ImGui.SeparatorText(L.T("Tiro"));
        if (Table("tiro"))
        {
            Row(L.T("Clic sinistro sul panno"), L.T("mira verso quel punto (con bilia libera: posiziona la bilia)"));
            Row(L.T("Frecce sx / dx"), L.T("ruota la mira (con Shift: regolazione fine)"));
            Row(L.T("Spazio"), L.T("tira, con la forza del cursore nel pannello"));
            Row(L.T("Invio"), L.T("conferma la posizione della bilia libera"));
            Row("F", L.T("salta l'animazione del tiro"));
            ImGui.EndTable();
        }

        ImGui.SeparatorText(L.T("Vista"));
        if (Table("vista"))
        {
            Row(L.T("Tasto destro + trascina"), L.T("camera sulla stecca: sx/dx ruota la mira, su/giù alza/abbassa la testa (Shift = fine); camera libera: ruota la vista"));
            Row(L.T("Alt + mouse"), L.T("occhiata intorno: giri la testa senza perdere il tiro impostato; lasciando Alt torni sulla linea della stecca"));
            Row("C", L.T("camera sulla stecca / camera libera"));
            Row("Q / E", L.T("abbassa / alza la stecca di 1 grado (oppure trascina il disegnino dell'inclinazione)"));
            Row(L.T("Tasto centrale + trascina"), L.T("camera sulla stecca: sposta il punto di impatto sulla bilia (Shift = fine); camera libera: sposta la vista"));
            Row(L.T("Rotella"), L.T("zoom"));
            Row("T", L.T("vista dall'alto"));
            Row("1 / 2", L.T("vista dall'alto / torna alla camera di prima"));
            Row(L.T("H oppure F1"), L.T("apre il menu su questa scheda"));
            Row(L.T("Esc"), L.T("nasconde / mostra i pannelli ai lati (pieno schermo); col menu aperto lo chiude"));
            Row("F10", L.T("apre / chiude il menu"));
            Row("G", L.T("aiuto traiettoria: passa al livello successivo (spento, linea di mira, semplice, avanzato, completo)"));
            Row("P", L.T("pausa: si ferma tutto, anche l'avversario; P di nuovo per riprendere"));
            Row("R", L.T("replay: durante il tiro lo prenota, a bilie ferme rivede l'ultimo tiro, nel replay lo chiude (Spazio = play/stop)"));
            Row("F5", L.T("salva la partita ed esce; riaprendo il gioco si riprende da lì"));
            ImGui.EndTable();
        }

        ImGui.SeparatorText(L.T("Pannello Tiro"));
        ImGui.TextWrapped(L.T("Trascina il punto blu sulla bilia per l'effetto: destra/sinistra = laterale, ")
            + L.T("alto = seguito, basso = colpo basso. Fuori dal cerchio rosso è steccata (fallo). ")
            + L.T("Inclinazione 10-25 gradi = salto e massè."));

        // The rules text comes from the current session's module, so it changes with the chosen
        // game.
        RulesHelp(_session.Module);
    }

    /// <summary>Le regole del gioco: un titolo e un testo per ogni voce del regolamento.</summary>
    private static void RulesHelp(IGameModule module)
    {
        // Each rules entry is a title and body pair, shown as a separator heading followed by
        // wrapped text.
        foreach (var (title, body) in module.Rules)
        {
            ImGui.SeparatorText(title);
            ImGui.TextWrapped(body);
        }
    }

    /// <summary>Il widget dell'inclinazione della stecca; nei giochi a mano lascia il posto a quello del lancio.</summary>
    private void ElevationWidget()
    {
        // Games thrown by hand reuse this slot for the throw widget and skip the cue drawing
        // entirely.
        if (_session.ThrowsByHand) { ThrowWidget(); return; }
        var dl = ImGui.GetWindowDrawList();
        float s = S * _widgetScale;
        float full = ImGui.GetContentRegionAvail().X;
        // w is the widget height and h the radius of the drawn ball. The cloth line sits 8 * s
        // above the bottom, and the ball rests on it at 72% of the width.
        float w = 95 * s, h = 26 * s;
        var origin = ImGui.GetCursorScreenPos();
        var cloth = origin.Y + w - 8 * s;                 // la linea del panno
        var center = new Vector2(origin.X + full * 0.72f, cloth - h);

        // The invisible button covers the whole widget, so a drag anywhere inside it sets the
        // elevation.
        ImGui.InvisibleButton("elev", new Vector2(full, w));
        if (ImGui.IsItemActive())
        {
            var d = ImGui.GetIO().MousePos - center;
            // The angle is measured from the leftward horizontal, with Y negated because screen Y
            // grows downward. A mouse straight left of the ball gives 0 degrees, and one up-left
            // at equal offsets gives 45; the result is clamped to 0–60.
            float deg = MathF.Atan2(-d.Y, -d.X) * 180f / MathF.PI;   // sinistra=0, cresce verso l'alto
            _elevation = Math.Clamp(deg, 0f, 60f);
        }

        // The larger of the chosen and effective elevation is drawn; raised is set only when the
        // effective angle exceeds the choice by more than 0.4 degrees.
        float angle = MathF.Max(_elevation, _effectiveElevation);
        bool raised = _effectiveElevation > _elevation + 0.4f;   // alzata oltre la scelta per non toccare la sponda
        float rad = angle * MathF.PI / 180f;
        // Colour bands match the label below: up to 5 degrees green (normal), up to 15 yellow
        // (massè), above that red (jump).
        uint col = ImGui.GetColorU32(angle <= 5f ? new Vector4(0.25f, 0.8f, 0.35f, 1f)
            : angle <= 15f ? new Vector4(0.95f, 0.8f, 0.25f, 1f) : new Vector4(0.9f, 0.3f, 0.25f, 1f));

        dl.AddRectFilled(new Vector2(origin.X, cloth), new Vector2(origin.X + full, cloth + 6 * s),
            ImGui.GetColorU32(new Vector4(0.07f, 0.36f, 0.2f, 1f)));
        uint ballColor = ImGui.GetColorU32(_session.CurrentPlayer == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1f) : _session.Visuals.SecondPlayerColor);
        dl.AddCircleFilled(center, h, ballColor, 40);

        // For a positive angle, tipDir points up and to the left from the ball toward the cue
        // butt, and upR is perpendicular to it.
        var tipDir = new Vector2(-MathF.Cos(rad), -MathF.Sin(rad));   // dalla bilia verso la coda della stecca
        var upR = new Vector2(MathF.Sin(rad), -MathF.Cos(rad));       // perpendicolare in su nel piano del widget
        // _tip.Y is the vertical contact offset, clamped to ±0.95 so the square root stays
        // positive. zb = 0 puts the blue dot h along tipDir; zb = 0.6 puts it 0.6h along upR and
        // 0.8h along tipDir, still on the ball's circle.
        float zb = Math.Clamp(_tip.Y, -0.95f, 0.95f);
        var blue = center + (upR * zb + tipDir * MathF.Sqrt(1f - zb * zb)) * h;
        // The cue starts 3 * s past the contact point and runs 90% of the width; the clip
        // rectangle cuts off whatever leaves the widget.
        var cuePath = blue + tipDir * 3 * s;
        var cueEnd = cuePath + tipDir * (full * 0.9f);
        dl.PushClipRect(origin, origin + new Vector2(full, w), true);
        dl.AddLine(cuePath, cueEnd, ImGui.GetColorU32(new Vector4(0.8f, 0.62f, 0.38f, 1f)), 7 * s);
        dl.AddLine(cuePath, cuePath + tipDir * 6 * s, ImGui.GetColorU32(new Vector4(0.15f, 0.3f, 0.55f, 1f)), 7 * s); // il cuoio blu in punta
        dl.AddCircleFilled(blue, 3 * s, ImGui.GetColorU32(new Vector4(0.15f, 0.35f, 0.85f, 1f)), 12);
        dl.PopClipRect();
        // The arc has a radius of 2.6 ball radii and sweeps from PI (pointing left) by rad toward
        // the cue line. The faint line below gives the horizontal reference.
        float r = h * 2.6f;
        dl.PathArcTo(center, r, MathF.PI, MathF.PI + rad, 24);
        dl.PathStroke(col, 0, 2.5f * s);
        dl.AddLine(center, center + new Vector2(-r - 8 * s, 0), ImGui.GetColorU32(new Vector4(1f, 1f, 1f, 0.25f)), 1.5f * s);
        string label = $"{angle:0.0}°  " + (angle <= 5f ? L.T("normale") : angle <= 15f ? L.T("massè") : L.T("salto"))
            + (raised ? L.T("  - alzata per non toccare la sponda") : "");
        dl.AddText(new Vector2(origin.X + 4 * s, origin.Y + 2 * s), col, label);
    }

    /// <summary>Il widget del lancio a mano: traiettoria dalla mano al panno fino al primo rimbalzo,
    /// con altezza e angolo di partenza regolabili.</summary>
    private void ThrowWidget()
    {
        var dl = ImGui.GetWindowDrawList();
        float s = S * _widgetScale;
        float full = ImGui.GetContentRegionAvail().X;
        float w = 95 * s;
        var origin = ImGui.GetCursorScreenPos();
        var cloth = origin.Y + w - 8 * s;
        // Pixels per metre: 2.2 m of flight span 90% of the width, so a 440 px panel gives 180
        // px/m.
        float scale = full * 0.9f / 2.2f;                 // 2,2 m di volo nei 9/10 della larghezza
        float left = origin.X + 10 * s;
        Vector2 Pt(double px, double py) => new(left + (float)px * scale, cloth - (float)py * scale);

        ImGui.InvisibleButton("throw", new Vector2(full, w));
        // Dragging sets the release height from the mouse's height above the cloth, converted to
        // centimetres and clamped to 0–30.
        if (ImGui.IsItemActive())
            _releaseHeight = Math.Clamp((cloth - ImGui.GetIO().MousePos.Y) / scale * 100f, 0f, 30f);

        var sim = _session.Sim;
        double radius = sim.Balls[_session.ShooterBall].Radius;
        double g0 = sim.Params.Gravity;
        double cor = sim.Params.LandingRestitution;
        // The cue power slider value serves as the launch speed in m/s, clamped to 0.1–7.
        double v0 = Math.Clamp(_power, 0.1, 7.0);
        double ang = _throwAngle * Math.PI / 180;
        double vx0 = v0 * Math.Cos(ang), vz = v0 * Math.Sin(ang);
        // The ball centre starts one radius above the cloth plus the release height converted from
        // centimetres to metres.
        double x = 0, bz = radius + _releaseHeight / 100f;
        dl.AddRectFilled(new Vector2(origin.X, cloth), new Vector2(origin.X + full, cloth + 6 * s),
            ImGui.GetColorU32(new Vector4(0.07f, 0.36f, 0.2f, 1f)));
        var track = ImGui.GetColorU32(new Vector4(0.95f, 0.8f, 0.25f, 1f));
        var ballColor = ImGui.GetColorU32(_session.CurrentPlayer == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1f) : _session.Visuals.SecondPlayerColor);
        dl.AddCircleFilled(Pt(0, bz), MathF.Max((float)radius * scale, 3 * s), ballColor, 32);
        double landing = -1;
        bool contact = false;
        var prev = Pt(x, bz);
        // Integrates with a fixed step of 4 ms: 600 steps make 2.4 s, and the loop also stops
        // after 2.2 m horizontally.
        for (int i = 0; i < 600 && x < 2.2; i++)   // al massimo 2,4 s di volo o 2,2 m
        {
            // Velocity is updated before position, so each step moves the ball with the speed
            // already reduced by gravity.
            vz -= g0 * 0.004;
            x += vx0 * 0.004;
            bz += vz * 0.004;
            // On the first touch the landing x is recorded and ringed. The loop stops on a second
            // touch or when the ball falls slower than 0.6 m/s; otherwise it bounces, so vz = -2
            // with cor = 0.5 leaves at 1 m/s upward.
            if (bz < radius)
            {
                if (landing < 0) { landing = x; dl.AddCircle(Pt(x, radius), 4 * s, track, 12, 2 * s); }
                if (contact || vz >= -0.6) break;                    // secondo contatto o rimbalzo troppo debole
                bz = radius; vz = -cor * vz; contact = true;
            }
            var cur = Pt(x, bz);
            dl.AddLine(prev, cur, track, 2 * s);
            prev = cur;
        }
        // Zero height and zero angle read as a roll along the cloth. Otherwise landing > 0 gives
        // the distance, and -1 means no touch inside 2.2 m.
        string note = (_releaseHeight < 0.5f && _throwAngle < 0.5f) ? L.T("Radente sul panno")
            : landing > 0 ? L.T("Atterra a {0:0.00} m", landing) : L.T("Atterra oltre 2,2 m");
        dl.AddText(new Vector2(origin.X + 4 * s, origin.Y + 2 * s), track, note);
        ImGui.SetNextItemWidth(-1);
        // These sliders edit the same fields, with the same 0–30 cm range as the drag, and a 0–45
        // degree angle.
        ImGui.SliderFloat("##altezza_lancio", ref _releaseHeight, 0f, 30f, L.T("altezza %.0f cm"));
        ImGui.SetNextItemWidth(-1);
        ImGui.SliderFloat("##angolo_lancio", ref _throwAngle, 0f, 45f, L.T("angolo %.0f°"));
    }

    /// <summary>Il widget effetto: il cerchio e' la bilia, il pallino e' dove la punta colpisce;
    /// il cerchio rosso segna l'offset massimo, oltre il quale si stecca.</summary>
    private void TipWidget(bool compact = false)
    {
        var dl = ImGui.GetWindowDrawList();
        float s = S * _widgetScale;
        float radius = 60f * s;
        var origin = ImGui.GetCursorScreenPos();
        // The compact layout keeps a 4 px margin instead of 70, which also narrows the button's
        // width.
        float margin = compact ? 4 : 70;
        var center = origin + new Vector2(radius + margin, radius + 4f);
        ImGui.InvisibleButton("tip", new Vector2(2f * radius + (compact ? 2f * margin : 140f * _widgetScale), 2f * radius + 8f));
        if (ImGui.IsItemActive())
        {
            // The mouse offset is scaled to ball radii and Y flipped so up is positive. The length
            // is capped at 98% of the miscue limit while keeping the direction: with a limit of
            // 0.5, a mouse at (0.8, 0) stores (0.49, 0).
            var d = (ImGui.GetIO().MousePos - center) / radius;
            d.Y = -d.Y;
            float limit = (float)_physics.MiscueOffsetLimit * 0.98f;
            if (d.Length() > limit) d = Vector2.Normalize(d) * limit;   // mai oltre il limite di steccata
            _tip = d;
        }
        var ballColor = ImGui.GetColorU32(_session.CurrentPlayer == 0 ? new Vector4(0.95f, 0.95f, 0.92f, 1f) : _session.Visuals.SecondPlayerColor);
        dl.AddCircleFilled(center, radius, ballColor, 48);
        // The red ring is drawn at the full miscue limit, so the stored tip always stays just
        // inside it.
        dl.AddCircle(center, radius * (float)_physics.MiscueOffsetLimit, ImGui.GetColorU32(new Vector4(0.8f, 0.2f, 0.2f, 0.8f)), 48, 1.5f);
        dl.AddLine(center - new Vector2(radius, 0), center + new Vector2(radius, 0), ImGui.GetColorU32(new Vector4(0, 0, 0, 0.25f)));
        dl.AddLine(center - new Vector2(0, radius), center + new Vector2(0, radius), ImGui.GetColorU32(new Vector4(0, 0, 0, 0.25f)));
        // _tip.Y is flipped back to screen orientation; the dot radius of 7 is not scaled.
        dl.AddCircleFilled(center + new Vector2(_tip.X, -_tip.Y) * radius, 7, ImGui.GetColorU32(new Vector4(0.15f, 0.35f, 0.85f, 1f)), 20);
    }

    /// <summary>Contenuto del pannello Ambiente: scena, condizioni del panno e coefficienti efficaci.</summary>
    private void EnvironmentContent()
    {
        if (_netInGame) ImGui.TextColored(new Vector4(0.95f, 0.75f, 0.3f, 1f),
            L.T("In rete valgono panno e fisica di chi ospita: non si cambiano durante la partita."));
        // Paired with EndDisabled at the end of the method; the warning above stays readable
        // because it is drawn before the block.
        ImGui.BeginDisabled(_netInGame);   // in rete valgono panno e fisica di chi ospita
        DrawSceneChoice(_session);

        ImGui.SeparatorText(L.T("Panno"));
        // Humidity is stored as a fraction and edited as a percentage from 10 to 90.
        float humidity = (float)_environment.ClothHumidity * 100f;
        if (ImGui.SliderFloat(L.T("Umidità panno %"), ref humidity, 10f, 90f, "%.0f"))
            _environment.ClothHumidity = humidity / 100f;
        // The warning shows whenever the value lies outside 30–45%, even while the controls are
        // disabled.
        if (humidity < 30f || humidity > 45f)
            ImGui.TextColored(new Vector4(1f, 0.6f, 0.2f, 1f), L.T("Fuori range FIBiS (30-45%)"));
        float temperature = (float)_environment.AmbientTemperature;
        if (ImGui.SliderFloat(L.T("Temperatura °C"), ref temperature, 5f, 35f, "%.1f"))
            _environment.AmbientTemperature = temperature;
        bool heated = _environment.HeatedSlate;
        if (ImGui.Checkbox(L.T("Ardesia riscaldata (+5 °C)"), ref heated))
            _environment.HeatedSlate = heated;
        float wear = (float)_environment.ClothWear;
        if (ImGui.SliderFloat(L.T("Usura panno"), ref wear, 0.8f, 1.8f, "%.2f"))
            _environment.ClothWear = wear;

        // Effective coefficients are recomputed every frame from the base physics and the
        // environment, so they follow every slider at once.
        var eff = EffectiveCloth.Compute(_physics, _environment);
        ImGui.SeparatorText(L.T("Coefficienti efficaci"));
        ImGui.Text(L.T("strisciamento mu_s  {0:0.000}", eff.Sliding));
        ImGui.Text(L.T("rotolamento mu_r   {0:0.0000}", eff.Rolling));
        ImGui.Text(L.T("pivotamento mu_sp {0:0.0000}", eff.Spin));
        ImGui.Text(L.T("restituz. sponda  {0:0.000}", eff.CushionRestitution));
        // With v = 1 m/s, mu_r = 0.01 and g = 9.81, the distance is 1 / 0.1962 ≈ 5.10 m.
        double runout = 1.0 / (2.0 * eff.Rolling * _physics.Gravity); // da 1 m/s a fermo: v^2/(2 mu_r g)
        ImGui.TextDisabled(L.T("bilia a 1 m/s rotola per {0:0.00} m", runout));
        ImGui.EndDisabled();
    }

    /// <summary>Contenuto del pannello Fisica bilie.</summary>
    private void PhysicsParamsContent()
    {
        // Paired with EndDisabled below, so these base parameters are locked during a network
        // match.
        ImGui.BeginDisabled(_netInGame);   // in rete vale la fisica di chi ospita
        Slider(L.T("mu strisciamento base"), () => _physics.ClothSlidingFriction, v => _physics.ClothSlidingFriction = v, 0.05f, 0.4f);
        Slider(L.T("mu rotolamento base"), () => _physics.ClothRollingResistance, v => _physics.ClothRollingResistance = v, 0.003f, 0.03f);
        Slider(L.T("e sponda"), () => _physics.CushionRestitution, v => _physics.CushionRestitution = v, 0.5f, 0.97f);
        Slider(L.T("mu sponda"), () => _physics.CushionFriction, v => _physics.CushionFriction = v, 0f, 0.6f);
        Slider(L.T("durata contatto sponda s"), () => _physics.CushionContactTime, v => _physics.CushionContactTime = v, 0.001f, 0.008f);
        Slider(L.T("rimbalzo ardesia in sponda"), () => _physics.CushionSlateRebound, v => _physics.CushionSlateRebound = v, 0f, 0.5f);
        Slider(L.T("e bilia-bilia"), () => _physics.BallBallRestitution, v => _physics.BallBallRestitution = v, 0.8f, 0.99f);
        Slider(L.T("e bilia-birillo"), () => _physics.BallPinRestitution, v => _physics.BallPinRestitution = v, 0.2f, 0.9f);
        Slider(L.T("massa stecca kg"), () => _physics.CueMass, v => _physics.CueMass = v, 0.4f, 0.65f);
        ImGui.EndDisabled();
    }

    /// <summary>
    /// Converts the double to a float for the slider and writes back through the setter only on the
    /// frame the slider changes it.
    /// </summary>
    private static void Slider(string label, Func<double> get, Action<double> set, float min, float max)
    {
        float value = (float)get();
        if (ImGui.SliderFloat(label, ref value, min, max, "%.4f"))
            set(value);
    }

    /// <summary>Contenuto del pannello Impostazioni.</summary>
    private void SettingsContent()
    {
        LanguageChoice();

        if (ImGui.Button(L.T("Licenza") + "..."))
        {
            OpenLicense();
            _menuOpen = false;
        }
        ImGui.SameLine();
        ImGui.TextDisabled(Licensing.Instance.Summary());

        // A value of zero or less means no pending scale yet, so it starts from the current one.
        // The slider alone applies nothing until Apply or Normal is pressed.
        if (_uiScalePending <= 0) _uiScalePending = _uiScale;
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.5f);
        ImGui.SliderFloat(L.T("Dimensione testo"), ref _uiScalePending, 0.5f, 2.5f, "%.2fx");
        ImGui.SameLine();
        // Apply is enabled only when the pending scale differs from the current one by more than
        // 0.001.
        bool pending = MathF.Abs(_uiScalePending - _uiScale) > 0.001f;
        if (!pending) ImGui.BeginDisabled();
        if (ImGui.Button(L.T("Applica"))) { _uiScale = _uiScalePending; ApplyUiScale(); }
        if (!pending) ImGui.EndDisabled();
        ImGui.SameLine();
        // Normal resets both the pending and the current scale to 1 and applies the change at
        // once.
        if (ImGui.Button(L.T("Normale"))) { _uiScale = _uiScalePending = 1f; ApplyUiScale(); }
        ImGui.TextDisabled(L.T("anche Ctrl + e Ctrl − (Ctrl 0: normale), o Ctrl + rotella"));

        ImGui.SeparatorText(L.T("Audio"));
        float vol = _audio.Volume;
        // Each volume or mute change is saved immediately rather than when the menu closes.
        if (ImGui.SliderFloat(L.T("Volume"), ref vol, 0f, 1f, "%.2f")) { _audio.Volume = vol; SaveAudioSettings(); }
        bool mute = _audio.Muted;
        ImGui.SameLine();
        if (ImGui.Checkbox(L.T("Muto (M)"), ref mute)) { _audio.Muted = mute; SaveAudioSettings(); }
        // When audio is unavailable, the controls stay visible and the status text is shown
        // beneath them.
        if (!_audio.Available) ImGui.TextDisabled(_audio.Status);
    }
}

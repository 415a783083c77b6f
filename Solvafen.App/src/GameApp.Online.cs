using System.Numerics;
using ImGuiNET;
using Solvafen.Core.Lingue;
using Solvafen.Core.Net;

namespace Solvafen.App;

public sealed partial class GameApp
{
    /// <summary>La schermata «Gioca in rete» nella finestra di Nuova partita: il nome, lo stato del collegamento
    /// e, fuori da una stanza, la stanza da creare e l'elenco di quelle aperte; dentro, chi guarda, chi è in coda
    /// e l'uscita. Aprirla collega al server: la prima richiesta è l'elenco delle stanze.</summary>
    private void DrawOnlineScreen()
    {
        double now = ImGui.GetTime();
        var s = _session;
        ImGui.TextWrapped(L.T("Si gioca a {0} con le regole scelte, contro un altro giocatore collegato allo stesso server; altri possono guardare o mettersi in coda.", s.Module.Name));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
        ImGui.InputText(L.T("Il tuo nome"), ref _netName, 24);
        // Il nome nuovo si salva e, se si è già collegati, il server lo riceve con un altro hello
        if (ImGui.IsItemDeactivatedAfterEdit() && _netName.Trim().Length > 0)
        {
            SaveOnlineSettings();
            NetSend(new NetMessage { Type = "hello", Name = _netName, Token = _netToken, Version = NetProtocol.Version });
        }
        if (_netStatus.Length > 0) ImGui.TextWrapped(_netStatus);

        if (_netCode != null)
        {
            ImGui.SeparatorText(L.T("Stanza {0}", _netCode));
            if (_netSpectators > 0) ImGui.TextWrapped(L.T("Guardano ({0}): {1}", _netSpectators, string.Join(", ", _netSpectatorNames)));
            if (_netQueue.Length > 0) ImGui.TextWrapped(L.T("In coda: {0}", string.Join(", ", _netQueue)));
            if (ImGui.Button(L.T("Esci dalla stanza"), new Vector2(-1, 0))) NetLeave();
            return;
        }

        ImGui.SeparatorText(L.T("Crea una stanza"));
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
        ImGui.InputTextWithHint(L.T("Nome della stanza"), L.T("vuoto: un numero"), ref _roomNameInput, NetProtocol.MaxRoomName);
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
        ImGui.InputTextWithHint(L.T("Password##crea"), L.T("facoltativa"), ref _roomPassword, 32, ImGuiInputTextFlags.Password);
        ImGui.Checkbox(L.T("Contro il computer (gli altri guardano)"), ref _netVsComputer);
        if (_netVsComputer)
        {
            string[] levels = LevelNames;
            int level = Math.Clamp(_netCpuLevel, 0, levels.Length - 1);
            ImGui.SetNextItemWidth(-1);
            if (ImGui.SliderInt("##livello", ref level, 0, levels.Length - 1, levels[level])) _netCpuLevel = level;
        }
        if (ImGui.Button(L.T("Crea la stanza"), new Vector2(-1, 0)))
        {
            _netPassword = _roomPassword;
            NetStart(new NetMessage { Type = "create", Code = NetProtocol.CleanRoomName(_roomNameInput), Password = _roomPassword });
        }

        ImGui.SeparatorText(L.T("Stanze aperte"));
        // L'elenco si richiede ogni 5 secondi; la prima volta la richiesta apre anche il collegamento
        if (now - _lastRoomList > 5 && !_netConnecting)
        {
            _lastRoomList = now;
            NetStart(new NetMessage { Type = "list" });
        }
        ImGui.SetNextItemWidth(ImGui.GetContentRegionAvail().X * 0.6f);
        ImGui.InputTextWithHint(L.T("Password##entra"), L.T("delle stanze con password"), ref _joinPassword, 32, ImGuiInputTextFlags.Password);
        if (_rooms.Length == 0) ImGui.TextDisabled(L.T("Nessuna stanza aperta: creane una."));
        foreach (var room in _rooms)
        {
            ImGui.PushID(room.Name);
            string players = room.Guest.Length > 0 ? L.T("{0} contro {1}", room.Host, room.Guest) : room.Host;
            ImGui.TextUnformatted(room.Name + (room.Private ? L.T(" (password)") : "") + " · " + players
                + (room.Playing ? L.T(" · in gioco") : "") + (room.Spectators > 0 ? L.T(" · {0} guardano", room.Spectators) : ""));
            // Chi aveva un posto nella stanza (stesso nome) ci rientra anche se è piena: il server lo riconosce dal token
            bool mine = _netName.Length > 0 && (room.Host == _netName || room.Guest == _netName);
            if ((room.Free || mine) && ImGui.SmallButton(room.Free ? L.T("Entra") : L.T("Rientra")))
                EnterRoom("join", room.Name);
            if (room.Free || mine) ImGui.SameLine();
            if (ImGui.SmallButton(L.T("Guarda"))) EnterRoom("watch", room.Name);
            if (!room.Free)
            {
                ImGui.SameLine();
                if (ImGui.SmallButton(L.T("Mettiti in coda"))) EnterRoom("queue", room.Name);
            }
            ImGui.PopID();
        }
        ImGui.Separator();
        if (ImGui.Button(L.T("Indietro"), new Vector2(-1, 0)))
        {
            if (_net != null) NetLeave();
            _onlineScreen = false;
        }
    }

    /// <summary>Entra, guarda o si mette in coda in una stanza dell'elenco, con la password scritta per entrare
    /// (tenuta per rientrare se cade la rete).</summary>
    private void EnterRoom(string type, string code)
    {
        _netPassword = _joinPassword;
        NetStart(new NetMessage { Type = type, Code = code, Password = _joinPassword });
    }
}

// Sostituto del server di gioco online: il vero server non fa parte di questo progetto. Parla il protocollo di
// NetClient e GameApp.Net.cs su ws://127.0.0.1:32412/ws (NetProtocol.DefaultPort) e tiene tutto in memoria.
// Il programma lo trova scrivendo "127.0.0.1" in gameserver.txt nella cartella delle impostazioni.
//
//   hello {name, token, version}  -> welcome {name, token} e l'elenco rooms {rooms}; list -> rooms
//   create {code, password}       -> created {code, seat: 0}; code è il nome della stanza (vuoto: un numero a caso)
//   join {code, password}         -> start {code, seat, opponent} ai due posti; codice o password sbagliati -> error
//   join di chi aveva il posto    -> start {text: "rejoin"} a lui e opponent_back all'altro, o waiting se l'altro manca
//   watch {code, password}        -> watching {code, players}; spectators {index: quanti, players} a tutta la stanza
//   queue {code, password}        -> come watch, e queue {players} a tutta la stanza
//   result (dall'host)            -> col primo in coda: start {text: "next"} al vincitore (posto 0) e a chi entra
//                                    (posto 1), watching {text: "next"} a chi guarda, anche a chi ha perso
//   leave, o la rete che cade     -> opponent_left {seat, text} agli altri
//   g.*                           -> all'altro posto e a chi guarda, mai a chi l'ha mandato

using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Solvafen.Core.Net;

namespace Solvafen.Stubs;

public sealed class GameServer
{
    private sealed class Client
    {
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
        public string Name = "Giocatore", Token = Guid.NewGuid().ToString("N");
        public Room? Room;
        public void Send(NetMessage m) => Send(m.ToJson());
        public void Send(string json) => Out.Writer.TryWrite(json);
    }

    private sealed class Room(string code, string password)
    {
        public readonly string Code = code, Password = password;
        /// <summary>I due posti: il token resta a chi siede finché non esce, anche se gli cade la rete.</summary>
        public readonly Client?[] Conn = new Client?[2];
        public readonly string?[] Token = new string?[2];
        public readonly string[] Names = ["", ""];
        public readonly List<Client> Watchers = [], Queue = [];
        public bool Playing;
        public bool Free => !Playing && Token.Contains(null);
        public IEnumerable<Client> Members => Conn.OfType<Client>().Concat(Watchers);
    }

    private readonly object _gate = new();
    private readonly HashSet<Client> _clients = [];
    private readonly Dictionary<string, Room> _rooms = [];

    /// <summary>Avvia il server nel processo (anche da un test) e lo restituisce già in ascolto; si ferma con StopAsync o DisposeAsync.</summary>
    public static WebApplication Start(int port = NetProtocol.DefaultPort)
    {
        var server = new GameServer();
        var app = WebApplication.Create();
        app.Urls.Add($"http://127.0.0.1:{port}");
        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var ws = await context.WebSockets.AcceptWebSocketAsync();
            await server.Serve(ws);
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static void Main() => Start().WaitForShutdown();

    private async Task Serve(WebSocket ws)
    {
        var c = new Client();
        lock (_gate) _clients.Add(c);
        // Un solo ciclo scrive sul socket, come in NetClient
        var sending = Task.Run(async () =>
        {
            try
            {
                await foreach (var json in c.Out.Reader.ReadAllAsync())
                    await ws.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default);
            }
            catch (Exception) { }
        });
        var buf = new byte[65536];
        try
        {
            while (true)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buf, default);
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                string json = Encoding.UTF8.GetString(ms.ToArray());
                if (NetMessage.Parse(json) is { } m) lock (_gate) Handle(c, m, json);
            }
        }
        catch (Exception) { /* rete caduta */ }
        lock (_gate)
        {
            Leave(c, dropped: true);
            _clients.Remove(c);
            SendRooms();
        }
        c.Out.Writer.TryComplete();
        await sending;
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default); } catch (Exception) { }
    }

    private void Handle(Client c, NetMessage m, string json)
    {
        if (m.IsGame)
        {
            if (c.Room is not { } room) return;
            if (m.Type == "g.setup") room.Playing = true;
            foreach (var other in room.Members) if (other != c) other.Send(json);
            return;
        }
        Console.WriteLine($"{c.Name}: {json}");
        switch (m.Type)
        {
            case "hello":
                if (m.Version != NetProtocol.Version)
                {
                    c.Send(Error($"Versione del protocollo {m.Version}, il server usa la {NetProtocol.Version}: aggiorna Solvafen."));
                    return;
                }
                if (!string.IsNullOrWhiteSpace(m.Name)) c.Name = m.Name.Trim();
                if (!string.IsNullOrEmpty(m.Token)) c.Token = m.Token;
                c.Send(new NetMessage { Type = "welcome", Name = c.Name, Token = c.Token });
                break;
            case "list": c.Send(RoomList()); return;
            case "create": Create(c, m); break;
            case "join": Join(c, m); break;
            case "watch": Watch(c, m); break;
            case "queue": Queue(c, m); break;
            case "result": Result(c, m); break;
            case "leave": Leave(c, dropped: false); break;
        }
        SendRooms();
    }

    private static NetMessage Error(string text) => new() { Type = "error", Text = text };

    private static void Tell(Room room, NetMessage m)
    {
        foreach (var c in room.Members) c.Send(m);
    }

    private static void Sit(Room room, int seat, Client c)
    {
        room.Watchers.Remove(c);
        room.Queue.Remove(c);
        (room.Conn[seat], room.Token[seat], room.Names[seat], c.Room) = (c, c.Token, c.Name, room);
    }

    /// <summary>La stanza del codice, se c'è e la password va bene; chi ha già un posto nella stanza non la ridà.</summary>
    private Room? Find(Client c, NetMessage m)
    {
        if (!_rooms.TryGetValue(NetProtocol.CleanRoomName(m.Code), out var room))
        {
            c.Send(Error($"La stanza {m.Code} non esiste."));
            return null;
        }
        if (room.Password.Length > 0 && m.Password != room.Password && !room.Token.Contains(c.Token))
        {
            c.Send(Error("Password sbagliata."));
            return null;
        }
        return room;
    }

    private void Create(Client c, NetMessage m)
    {
        string code = NetProtocol.CleanRoomName(m.Code);
        if (code.Length == 0) code = Random.Shared.Next(1000, 10000).ToString();
        if (_rooms.ContainsKey(code))
        {
            c.Send(Error($"C'è già una stanza {code}."));
            return;
        }
        Leave(c, dropped: false);
        var room = _rooms[code] = new Room(code, m.Password ?? "");
        Sit(room, 0, c);
        c.Send(new NetMessage { Type = "created", Code = code, Seat = 0 });
    }

    private void Join(Client c, NetMessage m)
    {
        if (Find(c, m) is not { } room) return;
        int seat = Array.IndexOf(room.Token, c.Token);
        bool back = seat >= 0;
        if (!back)
        {
            if (!room.Free)
            {
                c.Send(Error("La stanza è piena: puoi guardare la partita."));
                return;
            }
            seat = Array.IndexOf(room.Token, null);
        }
        // Chi rientra da una connessione nuova prende il posto di quella vecchia, che non conta più
        if (room.Conn[seat] is { } old && old != c) old.Room = null;
        if (c.Room != room) Leave(c, dropped: false);
        Sit(room, seat, c);
        if (room.Conn[1 - seat] is not { } other)
        {
            c.Send(new NetMessage { Type = "waiting", Code = room.Code, Seat = seat });
        }
        else if (back)
        {
            c.Send(new NetMessage { Type = "start", Text = "rejoin", Code = room.Code, Seat = seat, Opponent = other.Name });
            other.Send(new NetMessage { Type = "opponent_back", Seat = seat });
        }
        else
        {
            c.Send(new NetMessage { Type = "start", Code = room.Code, Seat = seat, Opponent = other.Name });
            other.Send(new NetMessage { Type = "start", Code = room.Code, Seat = 1 - seat, Opponent = c.Name });
        }
    }

    private Room? Watch(Client c, NetMessage m)
    {
        if (Find(c, m) is not { } room) return null;
        if (c.Room == room) return room;
        Leave(c, dropped: false);
        room.Watchers.Add(c);
        c.Room = room;
        c.Send(new NetMessage { Type = "watching", Code = room.Code, Players = [.. room.Names] });
        Tell(room, Spectators(room));
        // L'host rimanda impostazione e stato della partita: così arrivano anche a chi è appena entrato
        room.Conn[0]?.Send(new NetMessage { Type = "g.resync" });
        return room;
    }

    private void Queue(Client c, NetMessage m)
    {
        if (Watch(c, m) is not { } room || !room.Watchers.Contains(c) || room.Queue.Contains(c)) return;
        room.Queue.Add(c);
        Tell(room, QueueList(room));
    }

    private static void Result(Client c, NetMessage m)
    {
        if (c.Room is not { } room || room.Conn[0] != c) return; // il risultato lo manda l'host
        room.Playing = false;
        if (room.Queue.Count == 0) return;
        // Il vincitore resta e va al posto 0, il primo in coda prende l'altro, chi ha perso passa a guardare
        int w = m.Winner is int i && (uint)i <= 1 && m.Players is { Length: 2 } p && p[i] == room.Names[1] && room.Conn[1] != null ? 1 : 0;
        var (winner, loser, next) = (room.Conn[w]!, room.Conn[1 - w], room.Queue[0]);
        Sit(room, 0, winner);
        Sit(room, 1, next);
        if (loser != null) room.Watchers.Add(loser);
        winner.Send(new NetMessage { Type = "start", Text = "next", Code = room.Code, Seat = 0, Opponent = next.Name });
        next.Send(new NetMessage { Type = "start", Text = "next", Code = room.Code, Seat = 1, Opponent = winner.Name });
        foreach (var s in room.Watchers)
            s.Send(new NetMessage { Type = "watching", Text = "next", Code = room.Code, Players = [.. room.Names] });
        Tell(room, QueueList(room));
        Tell(room, Spectators(room));
    }

    private void Leave(Client c, bool dropped)
    {
        if (c.Room is not { } room) return;
        c.Room = null;
        int seat = Array.IndexOf(room.Conn, c);
        if (seat < 0)
        {
            room.Watchers.Remove(c);
            if (room.Queue.Remove(c)) Tell(room, QueueList(room));
            Tell(room, Spectators(room));
            return;
        }
        room.Conn[seat] = null;
        if (!dropped) (room.Token[seat], room.Names[seat], room.Playing) = (null, "", false);
        Tell(room, new NetMessage { Type = "opponent_left", Seat = seat, Text = dropped ? "rete caduta" : "uscito dalla stanza" });
        if (room.Token.All(t => t == null))
        {
            _rooms.Remove(room.Code);
            foreach (var w in room.Watchers) w.Room = null;
        }
    }

    private static NetMessage Spectators(Room room) =>
        new() { Type = "spectators", Index = room.Watchers.Count, Players = [.. room.Watchers.Select(w => w.Name)] };

    private static NetMessage QueueList(Room room) =>
        new() { Type = "queue", Players = [.. room.Queue.Select(q => q.Name)] };

    private NetMessage RoomList() => new()
    {
        Type = "rooms",
        Rooms = [.. _rooms.Values.Select(r => new RoomInfo(r.Code, r.Names[0], r.Names[1], r.Password.Length > 0, r.Watchers.Count, r.Playing, r.Free))],
    };

    private void SendRooms()
    {
        var rooms = RoomList();
        foreach (var c in _clients) if (c.Room == null) c.Send(rooms);
    }
}

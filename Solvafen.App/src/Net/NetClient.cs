/*
 * Keeps one WebSocket to the server with two background tasks started after the connect: one
 * drains the outbox and sends each message as a UTF-8 text frame, the other joins frames into
 * messages, parses them and fills Inbox. The game thread only enqueues and dequeues, so it never
 * waits on the network. Dispose cancels the shared token that both loops and their pending calls
 * observe.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Solvafen.Core.Net;

namespace Solvafen.App.Net;

/// <summary>Connessione WebSocket al server. Il thread di gioco legge i messaggi con Inbox.TryDequeue (non blocca mai) ed esce dalla partita con Dispose().</summary>
internal sealed class NetClient : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly BlockingCollection<NetMessage> _outbox = new();
    public ConcurrentQueue<NetMessage> Inbox { get; } = new();
    public bool Connected => _ws.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri uri)
    {
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        // The 8-second limit covers only the handshake; the linked source is disposed when
        // ConnectAsync returns, and the loops use _cts instead.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        await _ws.ConnectAsync(uri, timeout.Token);
        _ = Task.Run(ReceiveLoop);
        _ = Task.Run(SendLoop);
    }

    /// <summary>Accoda un messaggio: inviarlo dal thread di gioco avrebbe latenze di qualche millisecondo ad ogni click</summary>
    public void Send(NetMessage m) { if (!_outbox.IsAddingCompleted) _outbox.Add(m); }

    private async Task SendLoop()
    {
        try
        {
            foreach (var m in _outbox.GetConsumingEnumerable(_cts.Token))
                await _ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJson()), WebSocketMessageType.Text, true, _cts.Token);
        }
        catch { }
    }

    private async Task ReceiveLoop()
    {
        var buf = new byte[65536];
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    // One message can span several frames, so they accumulate in ms until
                    // EndOfMessage.
                    r = await _ws.ReceiveAsync(buf, _cts.Token);
                    if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("chiusa dal server");
                    ms.Write(buf, 0, r.Count);
                } while (!r.EndOfMessage);
                var m = NetMessage.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                if (m != null) Inbox.Enqueue(m);
            }
        }
        catch (Exception) { /* partita finita o rete caduta */ }
        // Dispose cancels _cts before aborting, so "disconnected" is queued only when the server
        // or network ended the session.
        if (!_cts.IsCancellationRequested) Inbox.Enqueue(new NetMessage { Type = "disconnected" });
    }

    public void Dispose()
    {
        _cts.Cancel();
        // From here on Send skips new messages.
        _outbox.CompleteAdding();
        try { _ws.Abort(); } catch { }
        _ws.Dispose();
    }
}

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using SystemMonitor.Api;
using SystemMonitor.Models;

namespace SystemMonitor.Services;

/// <summary>
/// Pushes each tab's snapshots to the WebSocket clients watching that tab. Every client has its
/// own small queue and sender: a slow client loses its oldest messages, the collector never waits.
/// </summary>
public sealed class BroadcastService
{
    private const int QueueLength = 4;
    private readonly TabRegistry _tabs;
    private readonly ConcurrentDictionary<Guid, Client> _clients = new();

    public BroadcastService(TabRegistry tabs) => _tabs = tabs;

    private sealed class Client(WebSocket socket, string tabId)
    {
        public WebSocket Socket { get; } = socket;
        public string TabId { get; } = tabId;
        public Channel<byte[]> Queue { get; } = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(QueueLength) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        /// <summary>Cancelled to stop waiting on a client that does not answer a close.</summary>
        public CancellationTokenSource Abort { get; } = new();
    }

    public void Register(WebSocket socket, string tabId, out Guid id)
    {
        id = Guid.NewGuid();
        _clients[id] = new Client(socket, tabId);
        AppLog.Debug($"ws client {id} registered on tab '{tabId}'");
    }

    /// <summary>Sends the tab's latest snapshot at once, before the pump starts sending.</summary>
    public Task HelloAsync(WebSocket socket, string tabId, CancellationToken ct)
    {
        var latest = _tabs.Resolve(tabId)?.Bus.Latest ?? SystemSnapshot.Empty();
        return socket.SendAsync(Envelope("hello", tabId, latest), WebSocketMessageType.Text, true, ct);
    }

    /// <summary>Sends queued snapshots until the client closes, the tab is closed or the request is aborted.</summary>
    public async Task PumpUntilClosedAsync(WebSocket socket, Guid id, CancellationToken ct)
    {
        if (!_clients.TryGetValue(id, out var client)) return;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, client.Abort.Token);
        var sender = SendLoopAsync(client, linked.Token);
        try
        {
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseSent)
            {
                var r = await socket.ReceiveAsync(buffer, linked.Token);
                if (r.MessageType != WebSocketMessageType.Close) continue;
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", linked.Token);
                break;
            }
        }
        finally
        {
            client.Queue.Writer.TryComplete();
            await sender;
        }
    }

    private static async Task SendLoopAsync(Client client, CancellationToken ct)
    {
        try
        {
            await foreach (var msg in client.Queue.Reader.ReadAllAsync(ct))
                await client.Socket.SendAsync(msg, WebSocketMessageType.Text, true, ct);
            // The queue ends when the tab was closed: say so to the client.
            if (client.Socket.State == WebSocketState.Open)
                await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "tab closed", ct);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
            AppLog.Debug("ws send stopped: " + ex.Message);
        }
    }

    public void Remove(Guid id, string reason)
    {
        if (!_clients.TryRemove(id, out var client)) return;
        client.Queue.Writer.TryComplete();
        client.Abort.Dispose();
        AppLog.Debug($"ws client {id} removed: {reason}");
    }

    /// <summary>Closes every socket of a tab that was deleted.</summary>
    public void CloseTab(string tabId)
    {
        foreach (var client in _clients.Values.Where(c => c.TabId == tabId))
        {
            client.Queue.Writer.TryComplete();
            try { client.Abort.CancelAfter(TimeSpan.FromSeconds(5)); }
            catch (ObjectDisposedException) { }
        }
    }

    public void PublishToTab(string tabId, SystemSnapshot snapshot)
    {
        byte[]? msg = null;
        foreach (var client in _clients.Values)
        {
            if (client.TabId != tabId) continue;
            msg ??= Envelope("snapshot", tabId, snapshot);
            client.Queue.Writer.TryWrite(msg);
        }
    }

    private static byte[] Envelope(string type, string tabId, SystemSnapshot snapshot)
        => JsonSerializer.SerializeToUtf8Bytes(new { type, tab = tabId, data = snapshot }, JsonOpts.Default);
}

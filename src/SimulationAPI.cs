using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

[Serializable] public class ServerResponse { public System.Collections.Generic.List<ServerSimulation> items; }
/// <summary>
/// Field names must match the server JSON keys, because JsonUtility maps by name.
/// </summary>
[Serializable] public class ServerSimulation
{
    public string name;
    public string thumbnail;
    public ServerMetadata metadata;
    public long size;
}
[Serializable] public class ServerMetadata
{
    public string contentName, name, subject, year, key, version, owner, size, createdAt;
    public string[] topics;
}

public class WebSocketConnection
{
    ClientWebSocket socket;
    string url;
    CancellationTokenSource cts;
    readonly SemaphoreSlim sending = new SemaphoreSlim(1, 1);

    public Action OnOpen, OnClose;
    public Action<string> OnMessage;
    public Action<string> OnError;

    public WebSocketConnection(string url) { this.url = url; }

    /// <summary>
    /// async void: exceptions after the catch are not seen by callers, and connection failures are
    /// reported only through OnError.
    /// </summary>
    public async void Connect()
    {
        // A connection made earlier by this object is cancelled and released before the new one.
        cts?.Cancel(); cts?.Dispose(); socket?.Dispose();
        socket = new ClientWebSocket();
        cts = new CancellationTokenSource();
        try
        {
            await socket.ConnectAsync(new Uri(url), cts.Token);
            OnOpen?.Invoke();
            // The receive loop is started without being awaited; OnOpen has already run by the
            // time messages arrive.
            _ = ReceiveLoop();
        }
        catch (Exception e)
        {
            // A failed attempt releases its socket and token source; Send and Close then find none.
            socket?.Dispose(); socket = null;
            cts?.Dispose(); cts = null;
            OnError?.Invoke(e.Message);
        }
    }

    /// <summary>
    /// Messages sent before the socket is open, or after Close, are dropped silently. Sends go out
    /// one at a time; one that fails is reported through OnError.
    /// </summary>
    public async void Send(string message)
    {
        if (socket == null || socket.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(message);
        await sending.WaitAsync();
        try
        {
            // A send that had to wait may find the socket closed meanwhile.
            if (socket?.State == WebSocketState.Open)
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);
        }
        catch (Exception e) { OnError?.Invoke(e.Message); }
        finally { sending.Release(); }
    }

    public async void Close()
    {
        if (socket == null) return;
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { }
        // Cancelling after the close handshake stops a ReceiveAsync that is still pending, and the
        // loop swallows the resulting OperationCanceledException.
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
        socket?.Dispose();
        socket = null;
    }

    async Task ReceiveLoop()
    {
        var buffer = new byte[8192];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            while (socket != null && socket.State == WebSocketState.Open)
            {
                // A message can arrive in several frames; they are gathered until EndOfMessage so
                // that OnMessage gets whole text.
                var sb = new StringBuilder();
                var decoder = Encoding.UTF8.GetDecoder();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                    // The decoder keeps the first bytes of a character split across two reads
                    // until the rest arrives.
                    sb.Append(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close) { OnClose?.Invoke(); break; }
                OnMessage?.Invoke(sb.ToString());
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { OnClose?.Invoke(); }
    }
}

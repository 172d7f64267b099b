using System;
using System.Net.WebSockets;
using System.Threading;

/******************************************************************************************
 * DotNetWsTransport
 * One WebSocket connection for HaConnection, on .NET's ClientWebSocket.
 *
 *   Run   connects, reports the open, hands over every complete text message and blocks
 *         until the socket ends: it returns on a close and throws on any failure
 *   Send  writes one text message; HaConnection serializes the calls
 *   Close ends the connection from any thread, before or during Run
 *
 * ClientWebSocket answers the server's pings itself.
 ******************************************************************************************/
public sealed class DotNetWsTransport
{
    // A connect that hangs (no answer from the address) fails after this long
    private const int ConnectTimeoutMs = 15000;

    // How long the answer to the server's close may take before the socket is dropped anyway
    private const int CloseTimeoutMs = 2000;

    // The receive buffer starts at this size and doubles while a message doesn't fit
    private const int InitialBufferSize = 64 * 1024;

    private readonly ClientWebSocket _socket = new ClientWebSocket();
    private readonly CancellationTokenSource _closing = new CancellationTokenSource();

    public DotNetWsTransport()
    {
    }

    // Blocks for the whole socket lifetime. onMessage gets each text message at data[0], count
    // bytes long; the buffer is reused once it returns
    public void Run(string url, Action onOpen, Action<byte[], int> onMessage)
    {
        try
        {
            Connect(url);
            onOpen();
            Receive(onMessage);
        }
        catch (Exception) when (_closing.IsCancellationRequested)
        {
            // Close was called: whatever the socket threw on the way out is expected
        }
        finally
        {
            _socket.Dispose();
        }
    }

    public void Send(byte[] payload)
    {
        _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Text, true, _closing.Token)
            .GetAwaiter().GetResult();
    }

    // Makes Run end promptly. Errors are swallowed, because the connection is being thrown away
    public void Close()
    {
        try { _closing.Cancel(); } catch { }
        try { _socket.Abort(); } catch { }
    }

    private void Connect(string url)
    {
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token))
        {
            connect.CancelAfter(ConnectTimeoutMs);
            try
            {
                _socket.ConnectAsync(new Uri(url), connect.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (!_closing.IsCancellationRequested)
            {
                // Only the timer cancelled it: the text says "timed out" so HintFor can tell
                throw new TimeoutException("Connecting to " + url + " timed out after " + ConnectTimeoutMs / 1000 + " s");
            }
        }
    }

    private void Receive(Action<byte[], int> onMessage)
    {
        byte[] buffer = new byte[InitialBufferSize];
        int count = 0;
        while (true)
        {
            // A message can be several MB (get_states), arriving in fragments that are collected here
            if (count == buffer.Length)
            {
                Array.Resize(ref buffer, buffer.Length * 2);
            }
            WebSocketReceiveResult result = _socket.ReceiveAsync(
                new ArraySegment<byte>(buffer, count, buffer.Length - count), _closing.Token).GetAwaiter().GetResult();
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // The server closed: answer it, then end normally
                try
                {
                    _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(CloseTimeoutMs);
                }
                catch { }
                return;
            }
            count += result.Count;
            if (result.EndOfMessage)
            {
                // Binary messages aren't part of Home Assistant's API and are dropped
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    onMessage(buffer, count);
                }
                count = 0;
            }
        }
    }
}

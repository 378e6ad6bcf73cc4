/*
 * A TCP client link. Link starts a task that connects (giving up after connectTimeout seconds),
 * raises onConnected, then reads and raises onRx with each block of bytes received. When the peer
 * closes or a read fails it raises onDisconnected and, with autoReconnect, connects again after
 * reconnectDelay seconds; a failed connect is retried the same way. Send writes bytes to the
 * current connection. UnLink, Disconnect and Dispose end the link: the connection is closed, no
 * onDisconnected is raised and nothing reconnects until Link is called again.
 */
#region using

using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace SOLNOTEC.Support
{
    // SOLNOTECTcp - one TCP connection that can reconnect on its own
    public class SOLNOTECTcp : IDisposable
    {
        #region Properties

        // autoReconnect - connect again after a lost connection or a failed connect
        public bool autoReconnect;

        // reconnectDelay - seconds to wait before connecting again
        public int reconnectDelay = 10;

        // connectTimeout - seconds a connect may take
        public int connectTimeout = 10;

        // onConsole - progress messages
        public Action<string> onConsole;

        // onException - a failure while linked
        public Action<string, Exception> onException;

        // onConnected - a connection is open
        public Action onConnected;

        // onRx - bytes received
        public Action<byte[]> onRx;

        // onDisconnected - an open connection was closed by the peer or failed
        public Action onDisconnected;

        private readonly object _gate = new object();
        private readonly object _sendGate = new object();
        private TcpClient _client;
        private CancellationTokenSource _run;
        private bool _disposed;

        #endregion
        #region Methods

        // Link - connect to host:port, replacing any link there was
        //   wait - return only after the first connect has succeeded or failed
        //   returns whether it connected when waiting, else true once started
        public bool Link(string host, int port, bool wait)
        {
            onConsole?.Invoke( "[SOLNOTECTcp] -- Link: " + host + ":" + port );

            TaskCompletionSource<bool> first = new TaskCompletionSource<bool>();
            lock (_gate)
            {
                if (_disposed) { return false; }
                stop();
                _run = new CancellationTokenSource();
                CancellationToken token = _run.Token;
                Task.Run( () => run( host, port, token, first ) );
            }
            return (wait ? first.Task.Result : true);
        }

        // run - connect, read until the connection ends, and reconnect while asked to
        private async Task run(string host, int port, CancellationToken token, TaskCompletionSource<bool> first)
        {
            while (true)
            {
                TcpClient client = new TcpClient();
                bool connected = false;
                try
                {
                    // Throwing here lets finally settle a waiting Link when the link was ended first.
                    token.ThrowIfCancellationRequested();
                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource( token ))
                    {
                        timeout.CancelAfter( TimeSpan.FromSeconds( connectTimeout ) );
                        await client.ConnectAsync( host, port, timeout.Token );
                    }
                    lock (_gate)
                    {
                        if (token.IsCancellationRequested) { return; }
                        _client = client;
                    }
                    connected = true;
                    onConsole?.Invoke( "[SOLNOTECTcp] -- run: connected " + host + ":" + port );
                    first.TrySetResult( true );
                    onConnected?.Invoke();

                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[4096];
                    int count;
                    while ((count = await stream.ReadAsync( buffer, token )) > 0)
                    {
                        onRx?.Invoke( buffer.AsSpan( 0, count ).ToArray() );
                    }
                    onConsole?.Invoke( "[SOLNOTECTcp] -- run: closed by " + host );
                }
                catch (Exception e) when (e is SocketException || e is OperationCanceledException || e is System.IO.IOException || e is ObjectDisposedException)
                {
                    onConsole?.Invoke( "[SOLNOTECTcp] -- run: " + (connected ? "lost: " : "no connection: ") + e.Message );
                }
                catch (Exception e)
                {
                    onException?.Invoke( "[SOLNOTECTcp] -- run", e );
                }
                finally
                {
                    lock (_gate) { if (_client == client) { _client = null; } }
                    client.Dispose();
                    first.TrySetResult( false );
                }
                if (token.IsCancellationRequested) { return; }
                if (connected) { onDisconnected?.Invoke(); }
                if (!autoReconnect) { return; }
                try { await Task.Delay( TimeSpan.FromSeconds( reconnectDelay ), token ); }
                catch (OperationCanceledException) { return; }
            }
        }

        // Send - write bytes to the open connection; false when there is none or it fails
        public bool Send(byte[] data)
        {
            onConsole?.Invoke( "[SOLNOTECTcp] -- Send: " + data.Length );

            TcpClient client;
            lock (_gate) { client = _client; }
            if (client == null) { return false; }
            try
            {
                lock (_sendGate) { client.GetStream().Write( data, 0, data.Length ); }
                return true;
            }
            catch (Exception e)
            {
                onConsole?.Invoke( "[SOLNOTECTcp] -- Send: " + e.Message );
                return false;
            }
        }

        // Disconnect - close the connection and end the link
        public void Disconnect()
        {
            onConsole?.Invoke( "[SOLNOTECTcp] -- Disconnect" );

            lock (_gate) { stop(); }
        }

        // UnLink - end the link: close the connection and do not reconnect
        public void UnLink()
        {
            onConsole?.Invoke( "[SOLNOTECTcp] -- UnLink" );

            lock (_gate) { stop(); }
        }

        // Dispose - end the link for good
        public void Dispose()
        {
            onConsole?.Invoke( "[SOLNOTECTcp] -- Dispose" );

            lock (_gate)
            {
                _disposed = true;
                stop();
            }
        }

        // stop - cancel the running link and close its connection; callers hold _gate
        private void stop()
        {
            _run?.Cancel();
            _run = null;
            _client?.Dispose();
            _client = null;
        }

        #endregion
    }
}

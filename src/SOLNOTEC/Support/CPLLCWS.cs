/*
 * Client for one WebSocket connection. Link parses the URL, and Open starts a background thread
 * that connects, gathers frames into whole messages and passes each text message to
 * onMessageReceived. When the peer closes or a read fails, onClosed is raised; a failed connect
 * raises only onError. Send writes on the caller's thread, one send at a time. Dispose sets
 * disposed, cancels pending calls and disposes the socket, and the disposed flag silences the
 * errors that shutdown causes. The socket is created once with the object, so a new connection
 * needs a new CPLLCWS.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class CPLLCWS : IDisposable
    {
        //--------------------------------
        //USAGE:
        //	CPLLCWS ws = new CPLLCWS();
        //	ws.onOpened = delegate () { ws.Send("hello"); };
        //	ws.onMessageReceived = delegate (string text) { ... };		//one whole text message
        //	ws.onClosed = delegate () { ... };							//peer closed or connection dropped
        //	ws.Link("wss://host/path");
        //	ws.Open();

        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly object sending = new object();
        Uri uri = null;
        /// <summary>
        /// Volatile, so the receive thread sees the write made by Dispose.
        /// </summary>
        volatile bool disposed = false;

        //--------------------------------

        public Action<string> onConsole = null;                    //debug console handler
        public Action<string, Exception> onException = null;       //exception handler

        public Action onOpened = null;                             //connected
        public Action<string> onMessageReceived = null;            //one whole text message
        public Action onClosed = null;                             //peer closed or connection dropped
        public Action<string> onError = null;                      //connect or receive failure

        //--------------------------------

        public void Link(string url)
        {
            onConsole?.Invoke("ws/link " + url);

            try
            {
                // If parsing fails, uri stays null and the later connect fails with onError.
                uri = new Uri(url);
            }
            catch (Exception e)
            {
                onException?.Invoke("ws/link", e);
            }
        }

        public void Open()
        {
            onConsole?.Invoke("ws/open");

            try
            {
                new Thread(run) { IsBackground = true, Name = "ws/receive" }.Start();
            }
            catch (Exception e)
            {
                onException?.Invoke("ws/open", e);
            }
        }

        protected void run()
        {
            try
            {
                socket.ConnectAsync(uri, cancel.Token).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                // A connect that fails because of Dispose is not reported.
                if (disposed) { return; }
                onError?.Invoke("connect: " + e.Message);
                return;
            }

            onConsole?.Invoke("ws/opened");
            raise(onOpened, "ws/onOpened");

            // The message is read in chunks of up to 8192 bytes and gathered in message until
            // EndOfMessage. For example, a 20000-byte message arrives in three reads and is
            // decoded once.
            byte[] buffer = new byte[8192];
            MemoryStream message = new MemoryStream();

            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).GetAwaiter().GetResult();

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        onConsole?.Invoke("ws/peer closed " + result.CloseStatus);
                        // The peer's close is answered by closing this side's output, and the loop
                        // then ends so that onClosed is raised.
                        socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancel.Token).GetAwaiter().GetResult();
                        break;
                    }

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) { continue; }

                    // Binary messages are gathered and then dropped.
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // GetBuffer avoids a copy, but only the first Length bytes are message
                        // data.
                        string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        try { onMessageReceived?.Invoke(text); } catch (Exception e) { onException?.Invoke("ws/onMessageReceived", e); }
                    }

                    // The stream is emptied for the next message and keeps its capacity.
                    message.SetLength(0);
                }
            }
            catch (Exception e)
            {
                if (disposed) { return; }
                onError?.Invoke("receive: " + e.Message);
            }

            if (disposed) { return; }
            raise(onClosed, "ws/onClosed");
        }

        protected void raise(Action handler, string name)
        {
            // Handler exceptions are reported, so they do not end the receive thread.
            try { handler?.Invoke(); } catch (Exception e) { onException?.Invoke(name, e); }
        }

        public void Send(string text)
        {
            onConsole?.Invoke("ws/send " + text);

            try
            {
                byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);

                // ClientWebSocket allows one send alongside the receive loop but not two sends at
                // once. The call blocks until the send completes, and a failure such as not being
                // connected goes to onException.
                lock (sending)      //one send at a time
                {
                    socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, cancel.Token).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("ws/send", e);
            }
        }

        //--------------------------------

        public void Dispose()
        {
            onConsole?.Invoke("ws/dispose");

            // Set before cancelling, so the receive thread's catch sees it and returns quietly.
            disposed = true;

            try
            {
                cancel.Cancel();
                socket.Dispose();
            }
            catch (Exception e)
            {
                onException?.Invoke("ws/dispose", e);
            }
        }
    }
}

/*
 * Receives UDP datagrams on one port from any IPv4 address and hands each one, decoded as UTF-8,
 * to onMessageReceivedFrom on a background thread. Start binds a new socket and starts a thread
 * that reads only that socket. Stop clears the shared field udp and closes the socket it held.
 * Each receive loop goes on only while udp still holds its own socket, so that field, read under
 * locked, is what tells a thread it has been stopped or replaced.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECBroadcastListener : IDisposable
    {
        //--------------------------------
        //USAGE:
        //	using (SOLNOTECBroadcastListener listener = new SOLNOTECBroadcastListener(port))
        //	{
        //		listener.onMessageReceivedFrom = delegate (IPEndPoint source, string text) { ... };
        //		listener.Start();
        //		...
        //		listener.Stop();
        //	}

        readonly int port;
        readonly object locked = new object();
        UdpClient udp = null;

        //--------------------------------

        public Action<string> onConsole = null;                            //debug console handler
        public Action<string, Exception> onException = null;               //exception handler

        public Action<IPEndPoint, string> onMessageReceivedFrom = null;    //datagram received, as text

        //--------------------------------

        public SOLNOTECBroadcastListener(int port)
        {
            this.port = port;
        }

        public void Start()
        {
            onConsole?.Invoke("listener/start " + port);

            UdpClient created = null;

            try
            {
                created = new UdpClient(AddressFamily.InterNetwork);
                // Address reuse is set before Bind so that another socket can share the port.
                created.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                created.Client.Bind(new IPEndPoint(IPAddress.Any, port));

                // Published before the thread starts, so the thread's first check already finds
                // its own socket.
                lock (locked) { udp = created; }

                new Thread(delegate () { receive(created); }) { IsBackground = true, Name = "listener/receive" }.Start();
            }
            catch (Exception e)
            {
                // Only a socket that never became udp is closed here; once published, it stays
                // open for Stop to close.
                lock (locked) { if (udp != created) { created?.Close(); } }     //not bound: release the socket
                onException?.Invoke("listener/start", e);
            }
        }

        protected void receive(UdpClient socket)
        {
            while (true)
            {
                try
                {
                    IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
                    string text = Encoding.UTF8.GetString(socket.Receive(ref source));
                    // A datagram that arrives with or after the close is dropped, not passed on.
                    lock (locked) { if (udp != socket) { return; } }     //stopped: the empty read of a closing socket

                    onMessageReceivedFrom?.Invoke(source, text);
                }
                catch (Exception e)
                {
                    // Errors while the socket is still current are reported, and the loop reads
                    // again.
                    lock (locked) { if (udp != socket) { return; } }     //stopped
                    onException?.Invoke("listener/receive", e);
                }
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("listener/stop " + port);

            UdpClient stopping;

            lock (locked)
            {
                stopping = udp;
                // Clearing the field under the lock is what ends the receive thread; a second call
                // finds null and closes nothing.
                udp = null;
            }

            try
            {
                if (stopping != null) { stopping.Close(); }
            }
            catch (Exception e)
            {
                onException?.Invoke("listener/stop", e);
            }
        }

        //--------------------------------

        public void Dispose()
        {
            onConsole?.Invoke("listener/dispose");

            Stop();
        }
    }
}

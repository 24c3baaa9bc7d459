/*
 * Owns one IPv4 UDP socket, bound at construction and optionally joined to a multicast group, and
 * sends and receives UTF-8 text over it. Start runs a background loop that hands each datagram to
 * onDataString. The loop ends when Dispose sets disposed and closes the socket, which also ends
 * the pending Receive. broadcastTargets is static and separate: it lists per-interface broadcast
 * endpoints that callers can pass to Send.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECUdp : IDisposable
    {
        //--------------------------------
        //USAGE:
        //	using (SOLNOTECUdp link = new SOLNOTECUdp(group, port, false, false, true, true))
        //	{
        //		link.onDataString = delegate (IPEndPoint source, string text) { ... };
        //		link.Start();
        //		link.Send(query, new IPEndPoint(IPAddress.Parse(group), port));
        //	}

        readonly UdpClient udp;
        /// <summary>
        /// Volatile so that the receive thread sees Dispose's write without a lock.
        /// </summary>
        volatile bool disposed = false;

        //--------------------------------

        public Action<string> onConsole = null;                    //debug console handler
        public Action<string, Exception> onException = null;       //exception handler

        public Action<IPEndPoint, string> onDataString = null;     //datagram received, as text

        public bool traceRx = false;                               //logs received text to onConsole

        //--------------------------------

        public SOLNOTECUdp(string address, int port, bool broadcast, bool exclusive, bool multicast, bool reuse)
        {
            //binds the port on any address; joins the multicast group 'address' when multicast

            udp = new UdpClient(AddressFamily.InterNetwork);

            try
            {
                // These options must be set before Bind; ExclusiveAddressUse throws once the
                // socket is bound.
                if (exclusive) { udp.ExclusiveAddressUse = true; }
                if (reuse) { udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); }
                udp.EnableBroadcast = broadcast;

                // Receives on every local IPv4 address at the given port.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));

                // An address that does not parse throws FormatException and goes to the catch
                // below.
                if (multicast) { udp.JoinMulticastGroup(IPAddress.Parse(address)); }
            }
            catch
            {
                udp.Close();        //the caller gets no object to dispose
                throw;
            }
        }

        public void Start()
        {
            onConsole?.Invoke("udp/start");

            try
            {
                // A background thread, so it does not keep the process alive.
                new Thread(receive) { IsBackground = true, Name = "udp/receive" }.Start();
            }
            catch (Exception e)
            {
                onException?.Invoke("udp/start", e);
            }
        }

        protected void receive()
        {
            while (!disposed)
            {
                try
                {
                    IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);
                    string text = Encoding.UTF8.GetString(udp.Receive(ref source));
                    if (disposed) { return; }      //the empty read of a closing socket

                    if (traceRx) { onConsole?.Invoke(string.Format("udp/rx {0} {1}", source, text)); }

                    onDataString?.Invoke(source, text);
                }
                catch (Exception e)
                {
                    // After Dispose, the closed socket makes Receive throw; that exit is silent
                    // rather than reported.
                    if (disposed) { return; }
                    // Other errors, including a throw from the handler, are reported, and the loop
                    // reads again, so one failure does not end reception.
                    onException?.Invoke("udp/receive", e);
                }
            }
        }

        public void Send(string text, IPEndPoint target)
        {
            onConsole?.Invoke("udp/send " + target);

            try
            {
                byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
                // Errors, including sends after Dispose, go to onException.
                udp.Send(data, data.Length, target);
            }
            catch (Exception e)
            {
                onException?.Invoke("udp/send", e);
            }
        }

        //--------------------------------

        public static List<IPEndPoint> broadcastTargets(int port, Action<string> console, Action<string, Exception> exception)
        {
            //the directed broadcast address (address | ~mask) of every up IPv4 interface, loopback included

            console?.Invoke("udp/broadcastTargets " + port);

            List<IPEndPoint> result = new List<IPEndPoint>();

            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up) { continue; }

                    foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 entries that have a mask can give a directed broadcast
                        // address.
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) { continue; }

                        byte[] address = unicast.Address.GetAddressBytes();
                        byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < address.Length; i++) { address[i] = (byte)(address[i] | ~mask[i]); }

                        result.Add(new IPEndPoint(new IPAddress(address), port));
                        console?.Invoke("udp/broadcastTarget " + result[result.Count - 1]);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure partway keeps the endpoints found before it.
                exception?.Invoke("udp/broadcastTargets", e);
            }

            return result;
        }

        //--------------------------------

        public void Dispose()
        {
            onConsole?.Invoke("udp/dispose");

            disposed = true;

            try
            {
                // Closing the socket ends a Receive blocked in the loop, which then sees disposed
                // and returns.
                udp.Close();
            }
            catch (Exception e)
            {
                onException?.Invoke("udp/dispose", e);
            }
        }
    }
}

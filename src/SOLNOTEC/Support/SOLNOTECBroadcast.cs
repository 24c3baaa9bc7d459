/*
 * Sends UTF-8 text as single UDP datagrams to a chosen IPv4 address, always on the port fixed at
 * construction. One socket is created with the object and kept until Dispose closes it. Failures
 * go to onException instead of reaching the caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECBroadcast : IDisposable
    {
        //--------------------------------
        //USAGE:
        //	using (SOLNOTECBroadcast broadcast = new SOLNOTECBroadcast(port))
        //	{
        //		broadcast.Send("text", IPAddress.Broadcast);		//one datagram to address:port
        //	}

        readonly int port;
        readonly UdpClient udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };

        //--------------------------------

        public Action<string> onConsole = null;                    //debug console handler
        public Action<string, Exception> onException = null;       //exception handler

        //--------------------------------

        public SOLNOTECBroadcast(int port)
        {
            this.port = port;
        }

        public void Send(string text, IPAddress address)
        {
            onConsole?.Invoke(string.Format("broadcast/send {0}:{1}", address, port));

            try
            {
                // Null text sends an empty datagram.
                byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
                udp.Send(data, data.Length, new IPEndPoint(address, port));
            }
            catch (Exception e)
            {
                onException?.Invoke("broadcast/send", e);
            }
        }

        //--------------------------------

        public void Dispose()
        {
            onConsole?.Invoke("broadcast/dispose");

            try
            {
                // After this, Send still runs, but its failure is reported through onException.
                udp.Close();
            }
            catch (Exception e)
            {
                onException?.Invoke("broadcast/dispose", e);
            }
        }
    }
}

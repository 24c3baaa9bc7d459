/*
 * Sends an SDDP discovery query to the multicast group and collects every reply that arrives while
 * the caller's thread waits. Search builds the query, binds a UDP link on a random high port and
 * installs a reply handler. The handler turns each reply into an SOLNOTECSddpDevice and raises
 * onFound. Search then sends the query twice and sleeps before returning what was gathered.
 * SOLNOTECSddpDevice stores only the sender address and raw reply text, and each property parses
 * its header from that text on demand.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
    //--------------------------------

    public class SOLNOTECSddp : IDisposable
    {
        //--------------------------------
        //USAGE usually one shot:
        //	SOLNOTECSddp sddp = new SOLNOTECSddp();
        //	List<SOLNOTECSddpDevice> list = sddp.Search();

        public const string group = "239.255.255.250";
        public const int port = 1902;

        //--------------------------------

        public Action<String> onConsole = null;                 //debug console handler
        public Action<String, Exception> onException = null;    //exception handler

        public Action<SOLNOTECSddpDevice> onFound = null;

        //--------------------------------

        public List<SOLNOTECSddpDevice> Search(String match = null, int seconds = 3)
        {
            if (onConsole != null) { onConsole(string.Format("SDDP/search {0}/{1}", match, seconds)); }

            List<SOLNOTECSddpDevice> result = new List<SOLNOTECSddpDevice>();

            try
            {
                // Random.Next excludes its upper bound, so the listening port is one of 49152 to
                // 64999.
                int server = (new Random()).Next(49152, 65000);     //this value matters, SDDP does not support ephemeral source ports
                // The HOST header carries this machine's IPv4 address from localAddress and the
                // chosen listening port, not the multicast group.
                string query = string.Format("M-SEARCH * HTTP/1.1\r\nHOST: {0}:{1}\r\nMAN: \"ssdp:discover\"\r\nMX: 0\r\nST: urn:schemas-upnp-org:device:sddp:1\r\n\r\n", localAddress(), server);
                IPEndPoint target = new IPEndPoint(IPAddress.Parse(group), port);

                using (SOLNOTECUdp link = new SOLNOTECUdp(group, server, false, false, true, true))
                {
                    link.traceRx = false;
                    // The list is locked because replies are added from the link's handler while
                    // Search later copies it. An exception from building a device or from onFound
                    // is only reported, and later replies are still collected.
                    link.onDataString = delegate (IPEndPoint source, string response)
                    {
                        try
                        {
                            SOLNOTECSddpDevice device = new SOLNOTECSddpDevice(source.Address.ToString(), response);

                            lock (result) { result.Add(device); }

                            if (onFound != null) { onFound(device); }
                        }
                        catch (Exception e)
                        {
                            if (onException != null) { onException(string.Format("Add({0})", response), e); }
                        }
                    };

                    link.Start();
                    link.Send(query, target);
                    Thread.Sleep(500);
                    link.Send(query, target);      //some devices drop the first query when there are ephemeral devices on the network
                    // The reply window is 500 ms plus the requested seconds, so with the default
                    // of 3 Search blocks for about 3.5 seconds.
                    Thread.Sleep(seconds * 1000);
                }
            }
            catch (Exception e)
            {
                // On any failure Search still returns whatever was collected, possibly an empty
                // list, rather than throwing.
                if (onException != null) { onException("search", e); }
            }

            if (onConsole != null) { onConsole(string.Format("SDDP found {0}", result.Count)); }

            // A copy taken under the lock is returned.
            lock (result) { return new List<SOLNOTECSddpDevice>(result); }
        }

        protected String localAddress()
        {
            if (onConsole != null) { onConsole("localAddress"); }

            try
            {
                // Adapters are scanned in enumeration order, and the first IPv4 address on an up,
                // non-loopback adapter is returned.
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) { continue; }

                    foreach (UnicastIPAddressInformation unicastAddress in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (unicastAddress.Address.AddressFamily != AddressFamily.InterNetwork) { continue; }       //IPv4 only
                        if (IPAddress.IsLoopback(unicastAddress.Address)) { continue; }

                        return unicastAddress.Address.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("localAddress", e); }
            }

            return "0.0.0.0";       //fallback when no active IPv4 adapter is found
        }

        //--------------------------------

        public void Dispose()
        {
            if (onConsole != null) { onConsole("Dispose"); }

            //clean GC

            this.onFound = null;

        }
    }

    //--------------------------------

    public class SOLNOTECSddpDevice
    {
        string address;
        string reply;

        //--------------------------------

        public SOLNOTECSddpDevice(String address, String reply)
        {
            setAddress(address);
            // A null reply is stored as empty so Header always matches against a non-null string.
            setReply(reply ?? String.Empty);
        }

        public String Address { get { return address; } }

        private void setAddress(String value) { address = value; }

        public String Reply { get { return reply; } }

        private void setReply(String value) { reply = value; }

        /// <summary>
        /// These properties are not cached, so every access runs the Header regex over the whole
        /// reply again.
        /// </summary>
        public String Type { get { return Header("SDDP-Type"); } }

        public String Manufacturer { get { return Header("SDDP-Manufacturer"); } }

        public String Model { get { return Header("SDDP-Model"); } }

        public String Driver { get { return Header("SDDP-Driver"); } }

        public String Host { get { return Header("SDDP-Host"); } }

        public String PrimaryProxy { get { return Header("SDDP-Primary-Proxy"); } }

        //--------------------------------

        public String Header(String name)
        {
            // Multiline anchors each header line. Because '.' stops at '\n' but not '\r', a line
            // such as "SDDP-Type: x\r\n" captures "x\r", and Trim reduces it to "x". A missing
            // header yields an empty string, not null.
            var match = Regex.Match(Reply, @"^\s*" + Regex.Escape(name) + @"\s*:\s*(.*)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!match.Success) { return string.Empty; }
            return match.Groups[1].Value.Trim();
        }

        //--------------------------------

    }

    //--------------------------------
}

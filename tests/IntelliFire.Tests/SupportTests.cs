/*
 * Tests for the support classes: the poll timer with its immediate polls, queued polls and
 * backoff, and the event scheduler. They also run an SDDP multicast search against a local UDP
 * responder and the SignalR client against an in-process ASP.NET Core hub. The timing checks rely
 * on wall-clock waits with SpinWait and Sleep, with margins around one-second intervals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;
using Xunit;

namespace IntelliFire.Tests
{
    public class PushHub : Hub
    {
        /// <summary>
        /// Sends the caller one invocation of update, with the arguments on and 42, as soon as it
        /// connects; the SignalR test waits for exactly this.
        /// </summary>
        public override Task OnConnectedAsync() => Clients.Caller.SendAsync("update", "on", 42);
    }

    public class SupportTests
    {
        /// <summary>
        /// Exposes resumeValue, the interval the backoff test reads after each failure.
        /// </summary>
        class Probe : SOLNOTECPolling { public int resume => resumeValue; }
        /// <summary>
        /// Type 6 is the Ping message of the SignalR JSON hub protocol, sent through the client's
        /// own socket send.
        /// </summary>
        class Client : SOLNOTECSignalR { public void ping() => ws_send(new JObject { ["type"] = 6 }); }

        [Fact] // PollNow polls at once, Start polls every interval, Stop ends polling
        public void Polling_PollNow_Repeats_Stops()
        {
            int n = 0;
            var p = new SOLNOTECPolling { minimum = 1 };
            p.onTimedout = () => Interlocked.Increment(ref n);
            // With a 60 s interval no timed poll falls inside the test, so the first count can
            // only come from PollNow. Start(1) then gives at least two more within 3.5 s, and
            // after Stop the count holds for 1.3 s, longer than one interval.
            p.Start(60);
            p.PollNow();
            Assert.True(SpinWait.SpinUntil(() => n == 1, 1000));
            p.Start(1);
            Assert.True(SpinWait.SpinUntil(() => n >= 3, 3500));
            p.Stop();
            int stopped = n;
            Thread.Sleep(1300);
            Assert.Equal(stopped, n);
        }

        [Fact] // a PollNow arriving while a poll runs is not lost: it runs once that poll ends
        public void Polling_PollNowWhileBusy_RunsAfter()
        {
            int n = 0;
            var gate = new ManualResetEventSlim();
            var p = new SOLNOTECPolling();
            // The first poll blocks on the gate for up to 2 s, so the second PollNow arrives while
            // it runs; n reaching 2 only after the gate opens shows the second request was kept.
            p.onTimedout = () => { if (Interlocked.Increment(ref n) == 1) { gate.Wait(2000); } };
            p.Start(60);
            p.PollNow();
            Assert.True(SpinWait.SpinUntil(() => n == 1, 1000));
            p.PollNow();
            Thread.Sleep(200);
            gate.Set();
            Assert.True(SpinWait.SpinUntil(() => n == 2, 1000));
            p.Stop();
        }

        [Fact] // failures stretch the interval (doubling, capped at backoffMaximum), a success restores it
        public void Polling_Backoff()
        {
            var p = new Probe { minimum = 1, backoffMaximum = 5 };
            p.Start(2);
            var seen = new List<int>();
            // Starting at 2 with minimum 1 and backoffMaximum 5, successive failures read 2, 4, 5,
            // 5: the first keeps the interval, the next doubles it, and later ones stop at 5.
            // Succeeded returns to 2, and Start(0) with one failure gives 1, the minimum.
            for (int i = 0; i < 4; i++) { p.Failed(); seen.Add(p.resume); }
            Assert.Equal(new[] { 2, 4, 5, 5 }, seen);
            p.Succeeded();
            Assert.Equal(2, p.resume);
            p.Start(0);
            p.Failed();
            Assert.Equal(1, p.resume);
            p.Stop();
        }

        [Fact] // due events fire (scheduled before or after start), past ones do not, scheduleClear drops pending ones
        public void Scheduler_FiresDue_NotPast_NotAfterClear()
        {
            var fired = new List<string>();
            using var s = new SOLNOTECScheduler();
            s.onEventFired = e => { lock (fired) { fired.Add(e.name); } };
            // Past entries are not expected to fire, whether added before or after scheduleStart.
            // due fires at about 300 ms and added at about 400 ms, and the 200 ms entry named
            // cleared is dropped by scheduleClear before its time, leaving exactly due then added.
            s.scheduleEvent("past", DateTime.Now.AddMinutes(-1));
            s.scheduleEvent("due", DateTime.Now.AddMilliseconds(300));
            s.scheduleStart();
            s.scheduleEvent("added", DateTime.Now.AddMilliseconds(400));
            s.scheduleEvent("added past", DateTime.Now.AddSeconds(-1));
            Assert.True(SpinWait.SpinUntil(() => { lock (fired) { return fired.Count >= 2; } }, 2000));
            s.scheduleEvent("cleared", DateTime.Now.AddMilliseconds(200));
            s.scheduleClear();
            Thread.Sleep(500);
            lock (fired) { Assert.Equal(new[] { "due", "added" }, fired); }
        }

        [Fact] // Search queries the SDDP group and returns only the answering device, with its headers, not the closing socket's empty read (raw option: IP_MULTICAST_ALL off)
        public void Sddp_Search_FindsAnsweringDevice()
        {
            using var responder = new UdpClient();
            responder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // Level 0 is the IP level and 49 is the option named in the test's comment;
            // ReuseAddress lets the responder share port 1902 with other sockets on the host.
            responder.Client.SetRawSocketOption(0, 49, BitConverter.GetBytes(0));
            responder.Client.Bind(new IPEndPoint(IPAddress.Any, 1902));
            responder.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
            Task.Run(() =>
            {
                try
                {
                    // The loop ends when disposing the responder makes Receive throw, which the
                    // empty catch absorbs.
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        string query = Encoding.UTF8.GetString(responder.Receive(ref from));
                        // Answers only SDDP M-SEARCH queries. The reply's header names come in
                        // mixed case and the manufacturer value carries extra spaces, which the
                        // expected tuple shows trimmed.
                        if (!query.StartsWith("M-SEARCH") || !query.Contains("ST: urn:schemas-upnp-org:device:sddp:1")) { continue; }
                        byte[] reply = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nSDDP-Type: x\r\nsddp-manufacturer:  y \r\nSDDP-Model: z\r\n\r\n");
                        responder.Send(reply, reply.Length, from);
                    }
                }
                catch (Exception) { }
            });
            var found = new SOLNOTECSddp().Search(null, 1);
            // Distinct collapses repeated answers, so the check is on what was found, not on how
            // many replies arrived.
            Assert.Equal(new[] { ("127.0.0.1", "x", "y", "z") }, found.Select(d => (d.Address, d.Type, d.Manufacturer, d.Model)).Distinct());
        }

        [Fact] // handshake readies the client, a hub invocation arrives with its arguments, pongs outlive the client timeout (armed by the client's first message)
        public async Task SignalR_Ready_Invocation_PingKeepsAlive()
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            // Port 0 lets the system choose a port; after StartAsync, app.Urls gives the one
            // actually bound.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            // The server sends keep-alives every 300 ms and drops a silent client after 1.5 s. The
            // 3 s delay after the ping is twice that timeout, so closed staying null shows the
            // connection outlived it.
            builder.Services.AddSignalR(o => { o.KeepAliveInterval = TimeSpan.FromMilliseconds(300); o.ClientTimeoutInterval = TimeSpan.FromSeconds(1.5); });
            await using var app = builder.Build();
            app.MapHub<PushHub>("/hub");
            await app.StartAsync();

            var ready = new TaskCompletionSource();
            var invoked = new TaskCompletionSource<(string, JArray)>();
            string closed = null;
            using (var client = new Client())
            {
                // TrySetResult tolerates repeated callbacks without throwing; closed records any
                // close message and must stay null.
                client.onReady = () => ready.TrySetResult();
                client.onInvocation = (t, a) => invoked.TrySetResult((t, a));
                client.onClosed = m => closed = m;
                client.Link(app.Urls.First() + "/hub", null);
                client.Open();
                await ready.Task.WaitAsync(TimeSpan.FromSeconds(3));
                client.ping();
                var (target, arguments) = await invoked.Task.WaitAsync(TimeSpan.FromSeconds(3));
                Assert.Equal(("update", "on", 42), (target, (string)arguments[0], (int)arguments[1]));
                await Task.Delay(3000);
                Assert.Null(closed);
            }
            await app.StopAsync();
        }
    }
}

/*
 * Runs the SignalR JSON hub protocol over a CPLLCWS websocket. Link must come before Open. Link
 * closes any previous socket, turns the http(s) URL into ws(s) and appends the token. It also
 * records an expiry time and wires the socket callbacks. When the socket opens, a handshake
 * request is sent. The first error-free reply marks the connection ready and raises onReady. After
 * that, each separator-delimited message is dispatched by its type: invocations go to
 * onInvocation, pings are answered and close messages are passed to the close handling. Close and
 * Dispose detach the socket under the lock and dispose it outside it.
 */
using System;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    //--------------------------------

    public class SOLNOTECSignalR : IDisposable
    {
        //--------------------------------
        //USAGE:
        //	SOLNOTECSignalR signalR = new SOLNOTECSignalR();
        //	signalR.onInvocation = new Action<string, JArray>(delegate (string target, JArray arguments) {
        //		:: CrestronConsole.PrintLine("invocation target: {0}", target);
        //		:: foreach (JToken argument in arguments) { CrestronConsole.PrintLine("-- argument: {0}", argument); }
        //	} );
        //	signalR.Link(url, accessToken);
        //	signalR.Open();											//fires 'onReady'

        public const char cSeparator = '\x1E';

        CPLLCWS ws = null;
        bool handshakeReceived = false;
        readonly object locked = new Object();
        /// <summary>
        /// A UTC time from the token's "exp" claim, or 55 minutes after Link when that claim is
        /// missing or not positive.
        /// </summary>
        DateTime expiration = DateTime.MaxValue; public DateTime expires { get { return expiration; } }
        void setExpires(DateTime value) { expiration = value; }

        //--------------------------------
        //event handlers

        public Action<string> onConsole = null;                    //debug console handler
        public Action<string, Exception> onException = null;       //exception handler

        public Action onReady = null;                              //signalR connection ready for use; default not set
        public Action<string, JArray> onInvocation = null;         //server call event handler; default not set
        public Action<string> onClosed = null;                     //websocket closed externally or hangup

        //--------------------------------

        public bool isReady { get { return handshakeReceived; } }   //connection ready for use

        //--------------------------------

        public void Link(string url, string accessToken)
        {
            if (onConsole != null) { onConsole("signalR/link"); }

            lock (locked)
            {
                Close();

                string request = (url ?? string.Empty).Replace("https://", "wss://").Replace("http://", "ws://");
                if (!string.IsNullOrEmpty(accessToken)) { request += (request.Contains("?") ? "&" : "?") + "access_token=" + Uri.EscapeDataString(accessToken); }

                // The "exp" value is read as seconds since the Unix epoch, and a missing value
                // becomes 0, which selects the fallback.
                long expiration_utc = ((long?)SOLNOTECAzureB2C.claims(accessToken)["exp"]).GetValueOrDefault();
                setExpires(expiration_utc > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(expiration_utc) : DateTime.UtcNow.AddMinutes(55));

                var ws_created = new CPLLCWS();

                ws_created.onConsole = onConsole;
                ws_created.onException = onException;

                ws_created.onOpened = ws_opened;
                ws_created.onMessageReceived = ws_received;
                ws_created.onClosed = ws_closed;
                ws_created.onError = ws_error;

                // The field is set before the socket's own Link so Open and ws_send can reach the
                // new socket.
                ws = ws_created;

                ws_created.Link(request);
            }
        }

        public void Open()
        {
            if (onConsole != null) { onConsole("signalR/open"); }

            lock (locked)
            {
                if (ws == null) { return; }

                ws.Open();
            }
        }

        public void Close()
        {
            if (onConsole != null) { onConsole("signalR/close"); }

            CPLLCWS dying = null;

            lock (locked)
            {
                // Only the swap happens under the lock, so disposal and its callbacks run without
                // holding it.
                dying = ws;
                ws = null;
                handshakeReceived = false;
            }

            if (dying == null) { return; }

            // Detaching onClosed first keeps this deliberate close from reaching ws_closed and
            // onClosed through the socket's callback.
            dying.onClosed = null;

            try
            {
                dying.Dispose();
            }
            catch (Exception e)
            {
                if (onException != null) { onException("signalR/close", e); }
            }
        }

        public void Dispose()
        {
            if (onConsole != null) { onConsole("signalR/dispose"); }

            //clean GC

            this.onClosed = null;

            Close();
        }

        protected void ws_opened()
        {
            if (onConsole != null) { onConsole("signalR/socket/open"); }

            // This is the handshake request, and isReady stays false until ws_received sees its
            // reply.
            ws_send(new JObject
            {
                ["protocol"] = "json",
                ["version"] = 1
            });
        }

        protected void ws_send(JObject message)
        {
            //send with in-band terminator, JToken.ToString()

            CPLLCWS dup;

            // The socket reference is copied under the lock and used outside it. If the socket is
            // already closed, the message is dropped without error.
            lock (locked) { dup = ws; }
            if (dup == null) { return; }

            // Each message is serialized compactly and ends with the 0x1E record separator that
            // the protocol uses to frame messages.
            dup.Send(message.ToString(Formatting.None) + cSeparator);
        }

        protected void ws_closed(string message)
        {
            if (onConsole != null) { onConsole("signalR/closed/" + message); }

            // After any close, isReady is false until a new handshake reply arrives.
            lock (locked) { handshakeReceived = false; }

            if (onClosed != null) { onClosed(message); }
        }

        protected void ws_received(string message)
        {
            //remove in-band terminator, complete message handoff, queue message

            foreach (string item in (message ?? string.Empty).Split(cSeparator))
            {
                // One frame can hold several messages. For example, "{}\x1E" splits into "{}" and
                // "", and the empty piece is skipped.
                string content = item.Trim();
                if (content.Length == 0) { continue; }

                JObject jsObject;
                // Text that is not a JSON object is logged and skipped without affecting the later
                // pieces.
                try { jsObject = JObject.Parse(content); }
                catch { if (onConsole != null) { onConsole("signalR/json/parse/" + content); } continue; }

                // Before readiness, any parsed object without an "error" value counts as the
                // handshake reply. A reply with an error leaves the connection not ready.
                if (!handshakeReceived)
                {
                    //{"type":7,"error":"Received an unexpected message while expecting a handshake response."}||
                    //{}||

                    string error = (string)jsObject["error"] ?? string.Empty;
                    if (error.Length > 0) { if (onConsole != null) { onConsole("signalR/handshake/" + error); } continue; }

                    handshakeReceived = true;

                    if (onConsole != null) { onConsole("signalR/ready"); }

                    try {
                        if (onReady != null) { onReady(); }
                    } catch (Exception e) {
                        if (onException != null) { onException("signalR/onReady", e); }
                    }
                }

                // The plain "{}" handshake reply has no type, so it stops here after marking
                // readiness.
                if (jsObject["type"] == null) { continue; }

                // Only types 1, 6 and 7 are acted on, and every other type is ignored.
                switch (((int?)jsObject["type"]).GetValueOrDefault())     //https://github.com/dotnet/aspnetcore/blob/main/src/SignalR/common/Shared/HubProtocolConstants.cs#L9
                {
                    case 1:     //invocation

                        try {
                            // A missing target becomes an empty string, and missing or non-array
                            // arguments become an empty JArray.
                            if (onInvocation != null) { onInvocation((string)jsObject["target"] ?? string.Empty, jsObject["arguments"] as JArray ?? new JArray()); }
                        } catch (Exception e) {
                            if (onException != null) { onException("signalR/onInvocation", e); }
                        }

                        break;

                    case 6:     //ping

                        // A ping is answered with a ping.
                        ws_send(new JObject { ["type"] = 6 });
                        break;

                    case 7:     //close

                        // A server close message is passed through the same path as a socket
                        // close, with an "rx:" prefix on its error text.
                        ws_closed("rx:" + (string)jsObject["error"]);
                        break;
                }
            }
        }

        void ws_closed()
        {
            ws_closed("dispose");
        }

        void ws_error(string message)
        {
            // Socket errors are only logged and change no state.
            if (onConsole != null) { onConsole("signalR/error/" + message); }
        }

        //--------------------------------

    }

    //--------------------------------
}

/*
 * Keeps a set of fireplaces in sync from two sources: a cloud account and devices on the local
 * network. Link signs in, restores saved state, merges the cloud's fireplace list, reads each
 * fireplace, and runs a UDP broadcast search that attaches local addresses to known fireplaces.
 * After that, a polling timer calls poll, which re-reads the fireplaces and runs the cloud refresh
 * and the search at set poll counts. Each announced fireplace also gets a background long-poll
 * thread that applies cloud pushes as they arrive. All these threads share fireplaceList, the
 * announced and pushing sets, and the stopping event under the sync lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Device driver that owns every fireplace and light object it creates and reports them through
    /// the base class's onAdd, onUpdate and error callbacks.
    /// </summary>
    public class SOLNOTECIntelliFire : SOLNOTECBaseActions
    {
        public const string cSearch = "IFT-search";
        /// <summary>
        /// Port the discovery broadcast is sent to; replies are collected by a listener on
        /// cReplyPort.
        /// </summary>
        public const int cSearchPort = 3785;
        public const int cReplyPort = 55555;
        /// <summary>
        /// poll refreshes the cloud list and searches on every poll number divisible by this, so
        /// polls 10, 20 and 30 do both.
        /// </summary>
        public const int cSearchEvery = 10;
        /// <summary>
        /// Used in two ways: as a poll divisor for an extra search while any fireplace has no local
        /// connection (polls 4, 8, 12), and as the default discoverySeconds.
        /// </summary>
        public const int cSearchSoon = 4;
        /// <summary>
        /// Default for missedPolls: with 2, the first failed read leaves a fireplace reachable and
        /// the second marks it unreachable.
        /// </summary>
        public const int cReadAfter = 2;
        /// <summary>
        /// Shortest gap in seconds between the starts of two long-poll requests for one fireplace.
        /// </summary>
        public const int cPushGap = 10;

        /// <summary>
        /// Receives the compact JSON from saveState, and only when it differs from the last saved
        /// text.
        /// </summary>
        public Action<string> onSaved;

        /// <summary>
        /// Stays false until Link has finished its read passes; until then announce returns early,
        /// so no onAdd fires during startup.
        /// </summary>
        private bool ready;
        /// <summary>
        /// Reports a failed sign-in only once per run of failures; it is cleared when a sign-in
        /// succeeds or Link starts again.
        /// </summary>
        private bool loginReported;
        /// <summary>
        /// Counts calls to poll; its remainders against cSearchEvery and cSearchSoon decide when to
        /// refresh and search.
        /// </summary>
        private int pollCount;
        private IntelliFireCloud cloud = new IntelliFireCloud();
        private string cloudAddress = string.Empty;
        private int discoveryTime = cSearchSoon;
        private int missedLimit = cReadAfter;
        private bool pushEnabled = true;
        private string cloudUserId = string.Empty;
        private string savedState = string.Empty;

        /// <summary>
        /// Guards fireplaceList, fixedAddresses, ready, pushing and announced, which the polling,
        /// push and search threads all touch.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Allows only one search at a time, so a search from Link and one from poll cannot both
        /// bind the reply port.
        /// </summary>
        private readonly object searchSync = new object();
        private readonly List<IntelliFireFireplace> fireplaceList = new List<IntelliFireFireplace>();
        /// <summary>
        /// Open long-poll clients, kept here so Dispose can dispose them while push threads are
        /// blocked inside a request.
        /// </summary>
        private readonly List<SOLNOTECHttp> requests = new List<SOLNOTECHttp>();
        /// <summary>
        /// IDs of fireplaces that have a running push thread; it ensures each fireplace gets at
        /// most one.
        /// </summary>
        private readonly HashSet<string> pushing = new HashSet<string>();
        /// <summary>
        /// IDs of fireplaces and lights already passed to onAdd, so repeated announce calls report
        /// each only once.
        /// </summary>
        private readonly HashSet<string> announced = new HashSet<string>();
        /// <summary>
        /// Set only by Dispose; every timed wait in search and pushLoop uses it, so shutdown ends
        /// them early.
        /// </summary>
        private readonly ManualResetEvent stopping = new ManualResetEvent(false);
        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();

        /// <summary>
        /// Addresses given to Link that passed isAddress; search tries them every time along with
        /// discovered ones.
        /// </summary>
        private List<string> fixedAddresses = new List<string>();
        private string login = string.Empty;

        public SOLNOTECIntelliFire()
        {
            // The polling helper calls poll on each timeout and backs off after failures, with the
            // backoff capped at 300.
            polling.onTimedout = poll;
            polling.backoffMaximum = 300;
        }

        public List<IntelliFireFireplace> Fireplaces
        {
            get
            {
                lock (sync)
                {
                    // Returns a copy taken under the lock, so callers can iterate while other
                    // threads add fireplaces.
                    return fireplaceList.ToList();
                }
            }
        }

        public IntelliFireCloud Cloud => cloud;

        private void setCloud(IntelliFireCloud newValue)
        {
            cloud = newValue;
        }

        public string cloudUrl
        {
            get
            {
                return cloudAddress;
            }
            set
            {
                cloudAddress = value;
            }
        }

        public int discoverySeconds
        {
            get
            {
                return discoveryTime;
            }
            set
            {
                discoveryTime = value;
            }
        }

        public int missedPolls
        {
            get
            {
                return missedLimit;
            }
            set
            {
                missedLimit = value;
            }
        }

        public bool usePush
        {
            get
            {
                return pushEnabled;
            }
            set
            {
                pushEnabled = value;
            }
        }

        public string userId => cloudUserId;

        private void setUserId(string newValue)
        {
            cloudUserId = newValue;
        }

        public string saved => savedState;

        private void setSaved(string newValue)
        {
            savedState = newValue;
        }

        /// <summary>
        /// Stops everything the driver started; any exception is reported through onException
        /// rather than thrown.
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389864265));

            try
            {
                // The event is set first so push loops and a running search leave their waits
                // before their clients are disposed below.
                stopping.Set();
                polling.Dispose();

                lock (requests)
                {
                    foreach (SOLNOTECHttp request in requests)
                    {
                        request.Dispose();
                    }

                    requests.Clear();
                }

                Cloud.Dispose();

                // Iterates a copy of the list, so fireplaces added concurrently do not break the
                // loop.
                foreach (IntelliFireFireplace fireplace in Fireplaces)
                {
                    fireplace.disconnect();
                }

                isLinked = false;
            }
            catch (Exception ex)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389864265), ex);
            }
        }

        /// <summary>
        /// Passes the console callback to the polling helper, the cloud client and each existing
        /// fireplace; createFireplace gives it to fireplaces made later.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke(IntelliFireTexts.lookup(389864232));
            polling.onConsole = console;
            Cloud.setConsole(console);

            foreach (IntelliFireFireplace fireplace in Fireplaces)
            {
                fireplace.setConsole(console);
            }
        }

        /// <summary>
        /// Connects in a fixed order: cloud sign-in, address filtering, restoring saved state,
        /// merging the cloud list, reads, search, then announcing. It ends by starting the poll
        /// timer, and onEnd is raised whether or not an exception occurred.
        /// </summary>
        public void Link(string username, string password, IEnumerable<string> addresses = null, string saved = "")
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389864206) + username + IntelliFireTexts.lookup(389863656));

            try
            {
                onBegin?.Invoke();
                // A null username becomes empty, and an empty login skips every cloud refresh here
                // and in poll.
                login = (username ?? string.Empty).Trim();
                loginReported = false;
                // The cloud client is given the exception handler before Link so its failures
                // during sign-in are reported.
                Cloud.onException = onException;
                Cloud.Link(login, password, cloudUrl);

                List<string> givenAddresses = (addresses ?? new string[0])
                    .Select(address => (address ?? string.Empty).Trim())
                    .Where(address => address != string.Empty)
                    .Distinct()
                    .ToList();

                // Each invalid address is logged and raises onInvalidIP, but Link carries on with
                // the valid ones.
                foreach (string address in givenAddresses.Where(item => !isAddress(item)))
                {
                    onConsole?.Invoke(IntelliFireTexts.lookup(389863632) + address + IntelliFireTexts.lookup(389863602));
                    onInvalidIP?.Invoke();
                }

                lock (sync)
                {
                    fixedAddresses = givenAddresses.Where(isAddress).ToList();
                }

                // Runs before refreshCloud so that saved fireplaces already exist; cloud entries
                // then match them by ID instead of adding duplicates.
                loadState(saved);

                if (login == string.Empty)
                {
                    onInvalidLogin?.Invoke();
                }
                else
                {
                    refreshCloud();
                }

                // First read pass, using saved addresses or the cloud; announce does nothing yet
                // because ready is still false.
                foreach (IntelliFireFireplace fireplace in Fireplaces)
                {
                    read(fireplace);
                }

                // The search may attach local addresses, so the fireplaces it makes local are read
                // a second time below.
                search();

                foreach (IntelliFireFireplace fireplace in Fireplaces.Where(item => item.isLocal))
                {
                    read(fireplace);
                }

                // From here on, announce can report fireplaces; reads finished above already let
                // isEstablished show which fireplaces are ready to report.
                lock (sync)
                {
                    ready = true;
                }

                foreach (IntelliFireFireplace fireplace in Fireplaces)
                {
                    announce(fireplace);
                }

                // A signed-in account with no fireplaces at all is reported as an error.
                if (Fireplaces.Count == 0 && Cloud.isSignedIn)
                {
                    onError?.Invoke(IntelliFireTexts.lookup(389863598));
                }

                isLinked = true;
                isOnline = Fireplaces.Any(item => item.isAvailable);
                // Poll intervals below 30 are raised to 30.
                polling.Start(Math.Max(30, pollingSeconds));
            }
            catch (Exception ex)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389863545), ex);
            }
            finally
            {
                onEnd?.Invoke();
            }
        }

        private static bool isAddress(string text)
        {
            string[] parts = (text ?? string.Empty).Split(new[] { ':' });
            int port;
            if (parts.Length > 2 || !IPAddress.TryParse(parts[0], out _))
            {
                return false;
            }

            return parts.Length == 1 || (int.TryParse(parts[1], out port) && port > 0 && port < 65536);
        }

        /// <summary>
        /// Returns true only when the cloud is signed in and returned a fireplace list, which is
        /// merged into fireplaceList by serial. Any failure returns false, so callers can ignore
        /// the result and retry on a later poll.
        /// </summary>
        private bool refreshCloud()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389863509));

            try
            {
                if (!Cloud.isSignedIn && !Cloud.signIn())
                {
                    // Status codes 401, 403 and 422 are treated as rejected credentials; any other
                    // status is reported as a general sign-in error.
                    int status = Cloud.lastStatus;

                    if (!loginReported)
                    {
                        loginReported = true;

                        if (status == 401 || status == 403 || status == 422)
                        {
                            onInvalidLogin?.Invoke();
                            onError?.Invoke(string.Format(IntelliFireTexts.lookup(389863476), status));
                        }
                        else
                        {
                            onError?.Invoke(string.Format(IntelliFireTexts.lookup(389863875), status));
                        }
                    }

                    return false;
                }

                // A successful sign-in re-arms the error report and replaces any userId restored
                // from saved state.
                loginReported = false;
                setUserId(Cloud.userId);
                List<IntelliFireEntry> remote = Cloud.fireplaces();

                // A failed list request keeps every fireplace already known.
                if (remote == null)
                {
                    return false;
                }

                foreach (IntelliFireEntry entry in remote)
                {
                    IntelliFireFireplace fireplace;

                    lock (sync)
                    {
                        // The lookup runs under the lock, but creation happens outside it, so the
                        // console call in createFireplace does not hold the lock.
                        fireplace = fireplaceList.FirstOrDefault(item => item.ID == entry.serial);
                    }

                    if (fireplace == null)
                    {
                        fireplace = createFireplace(entry.serial, entry.name, entry.brand, entry.apiKey);
                        lock (sync)
                        {
                            fireplaceList.Add(fireplace);
                        }
                    }
                    else
                    {
                        // Existing fireplaces always take the cloud's current API key, but keep
                        // their brand when the cloud sends an empty one.
                        fireplace.setApiKey(entry.apiKey);
                        if (entry.brand != string.Empty)
                        {
                            fireplace.setBrand(entry.brand);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389863509), ex);
            }

            return false;
        }

        /// <summary>
        /// Builds a fireplace wired to this driver, the exception handler and the current console
        /// callback; the caller adds it to the list.
        /// </summary>
        private IntelliFireFireplace createFireplace(string serial, string name, string brand, string apiKey)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389863836) + serial + IntelliFireTexts.lookup(389863807) + name + IntelliFireTexts.lookup(389863656));
            IntelliFireFireplace item = new IntelliFireFireplace(this, serial, name, brand, apiKey) { onException = onException };
            item.setConsole(onConsole);

            return item;
        }

        /// <summary>
        /// Reports a fireplace, and its light if it has one, through onAdd once each, saves state
        /// when something new was reported, and starts its push thread. It does nothing until the
        /// fireplace is established and Link has set ready.
        /// </summary>
        private void announce(IntelliFireFireplace fireplace)
        {
            onConsole?.Invoke(string.Format(IntelliFireTexts.lookup(389863780), fireplace.Name, fireplace.isEstablished));

            if (!fireplace.isEstablished)
            {
                return;
            }

            bool addFireplace;
            bool addLight;

            lock (sync)
            {
                if (!ready)
                {
                    return;
                }

                addFireplace = announced.Add(fireplace.ID);

                // The light object is created the first time the fireplace state shows a light
                // feature, seeded with the current light level.
                if (fireplace.State.featureLight && fireplace.Light == null)
                {
                    fireplace.setLight(new IntelliFireLight(fireplace) { onConsole = onConsole, onException = onException });
                    fireplace.Light.setLevel(fireplace.State.light);
                }

                // Both set additions happen under the lock, so two threads announcing the same
                // fireplace cannot both report it.
                addLight = fireplace.Light != null && announced.Add(fireplace.Light.ID);
            }

            if (addFireplace)
            {
                onAdd?.Invoke(fireplace);
            }

            if (addLight)
            {
                onAdd?.Invoke(fireplace.Light);
            }

            if (addFireplace || addLight)
            {
                saveState();
            }

            // Safe to call on every announce, because startPush ignores fireplaces that already
            // have a push thread.
            startPush(fireplace);
        }

        internal void update(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(string.Format(IntelliFireTexts.lookup(389863758), device));
            onUpdate?.Invoke(device);
        }

        /// <summary>
        /// Returns false without posting when the cloud is not signed in.
        /// </summary>
        internal bool cloudCommand(IntelliFireFireplace fireplace, string command, long value)
        {
            onConsole?.Invoke(string.Format(IntelliFireTexts.lookup(389863725), fireplace.Name, command, value));

            return Cloud.isSignedIn && Cloud.post(fireplace.ID, command, value);
        }

        /// <summary>
        /// Serializes userId and every established fireplace with its ID, name, brand, key, address
        /// and three feature flags as 0 or 1. onSaved is raised only when the text differs from the
        /// last saved text.
        /// </summary>
        private void saveState()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389863166));

            try
            {
                JArray fireplaces = new JArray();

                foreach (IntelliFireFireplace fireplace in Fireplaces.Where(item => item.isEstablished))
                {
                    fireplaces.Add(new JObject {
                        { IntelliFireTexts.lookup(389863130), fireplace.ID },
                        { IntelliFireTexts.lookup(389863111), fireplace.Name },
                        { IntelliFireTexts.lookup(389863090), fireplace.Brand },
                        { IntelliFireTexts.lookup(389863102), fireplace.ApiKey },
                        { IntelliFireTexts.lookup(389863083), fireplace.Address },
                        { IntelliFireTexts.lookup(389863061), fireplace.State.featureFan ? 1 : 0 },
                        { IntelliFireTexts.lookup(389863043), fireplace.State.featureLight ? 1 : 0 },
                        { IntelliFireTexts.lookup(389863055), fireplace.State.featureThermostat ? 1 : 0 }
                    });
                }

                string state = new JObject {
                    { IntelliFireTexts.lookup(389863036), userId },
                    { IntelliFireTexts.lookup(389863019), fireplaces }
                }.ToString(Newtonsoft.Json.Formatting.None);

                // Skips onSaved when nothing changed, so repeated announces and identical address
                // updates do not re-save.
                if (state == saved)
                {
                    return;
                }

                setSaved(state);
                onSaved?.Invoke(state);
            }
            catch (Exception ex)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389863166), ex);
            }
        }

        /// <summary>
        /// Restores fireplaces from text made by saveState. Entries with an empty ID, or an ID
        /// already in the list, are skipped; a parse error is reported and stops the restore.
        /// </summary>
        private void loadState(string text)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389863000) + text + IntelliFireTexts.lookup(389863656));

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            try
            {
                JObject state = JObject.Parse(text);
                // Stores the text as given, so the next saveState raises onSaved only if its
                // output differs from this exact text.
                setSaved(text);
                setUserId((string)state[IntelliFireTexts.lookup(389863036)] ?? string.Empty);

                // State with no fireplace array restores just the user ID.
                if (!(state[IntelliFireTexts.lookup(389863019)] is JArray fireplaces))
                {
                    return;
                }

                foreach (JToken entry in fireplaces)
                {
                    string id = (string)entry[IntelliFireTexts.lookup(389863130)] ?? string.Empty;

                    if (id == string.Empty)
                    {
                        continue;
                    }

                    lock (sync)
                    {
                        if (fireplaceList.Any(item => item.ID == id))
                        {
                            continue;
                        }
                    }

                    IntelliFireFireplace fireplace = createFireplace(id,
                        (string)entry[IntelliFireTexts.lookup(389863111)] ?? string.Empty,
                        (string)entry[IntelliFireTexts.lookup(389863090)] ?? string.Empty,
                        (string)entry[IntelliFireTexts.lookup(389863102)] ?? string.Empty);
                    string address = (string)entry[IntelliFireTexts.lookup(389863083)] ?? string.Empty;

                    // A saved address that fails isAddress is dropped, so that fireplace starts
                    // with no local address.
                    if (isAddress(address))
                    {
                        fireplace.setAddress(address);
                    }

                    // Missing flags read as 0, so a fireplace saved without features restores with
                    // all three off.
                    fireplace.setFeatures(IntelliFireFireplace.readLong((JObject)entry, IntelliFireTexts.lookup(389863061), 0L) != 0,
                        IntelliFireFireplace.readLong((JObject)entry, IntelliFireTexts.lookup(389863043), 0L) != 0,
                        IntelliFireFireplace.readLong((JObject)entry, IntelliFireTexts.lookup(389863055), 0L) != 0);

                    lock (sync)
                    {
                        fireplaceList.Add(fireplace);
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389862969), ex);
            }
        }

        /// <summary>
        /// Broadcasts a discovery message, collects replies for discoverySeconds (at least 1), and
        /// adds the fixed and known addresses. It then identifies every valid address not already
        /// held by a local, reachable fireplace; if the reply port cannot be used, the exception is
        /// reported and no address is identified.
        /// </summary>
        private void search()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389862936));

            lock (searchSync)
            {
                try
                {
                    List<string> addresses = new List<string>();
                    using (SOLNOTECBroadcastListener listener = new SOLNOTECBroadcastListener(cReplyPort) { onConsole = onConsole, onException = onException })
                    using (SOLNOTECBroadcast broadcast = new SOLNOTECBroadcast(cSearchPort) { onConsole = onConsole, onException = onException })
                    {
                        // The callback runs on the listener's thread, so the shared list is locked
                        // here and again when it is copied below.
                        listener.onMessageReceivedFrom = (address, text) => {
                            lock (addresses)
                            {
                                string reply = replyAddress(text);

                                // A valid address named inside the JSON reply is preferred;
                                // otherwise the sender's IP is used, without a port.
                                addresses.Add(reply != string.Empty ? reply : address.Address.ToString());
                            }
                        };

                        listener.Start();

                        foreach (IPEndPoint target in SOLNOTECUdp.broadcastTargets(cSearchPort, onConsole, onException))
                        {
                            broadcast.Send(IntelliFireTexts.lookup(389863418), target.Address);
                        }

                        // Returns early if Dispose sets the stopping event, ending discovery at
                        // once.
                        stopping.WaitOne(Math.Max(1, discoverySeconds) * 1000);

                        listener.Stop();
                    }

                    List<string> all;

                    lock (addresses)
                    {
                        all = addresses.ToList();
                    }

                    lock (sync)
                    {
                        all.AddRange(fixedAddresses);
                    }

                    all.AddRange(Fireplaces.Select(item => item.Address).Where(address => !string.IsNullOrEmpty(address)));

                    // Addresses of fireplaces that are local and reachable are skipped, so working
                    // connections are not queried again on each search.
                    List<string> searchable = Fireplaces
                        .Where(item => item.isLocal && item.getReachable())
                        .Select(item => item.Address)
                        .ToList();

                    foreach (string address in all.Distinct().Where(item => isAddress(item) && !searchable.Contains(item)))
                    {
                        identify(address);
                    }
                }
                catch (Exception ex)
                {
                    onException?.Invoke(IntelliFireTexts.lookup(389862936), ex);
                }
            }
        }

        /// <summary>
        /// Returns the address field of a JSON reply when it passes isAddress; malformed JSON or an
        /// invalid address gives an empty string.
        /// </summary>
        private string replyAddress(string reply)
        {
            try
            {
                string text = ((string)JObject.Parse(reply)[IntelliFireTexts.lookup(389863403)] ?? string.Empty).Trim();

                return isAddress(text) ? text : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Asks the device at an address for its serial and, if it matches a known fireplace,
        /// assigns that address to it. Unknown serials are only logged, so search never adds new
        /// fireplaces.
        /// </summary>
        private void identify(string address)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389863376) + address);

            try
            {
                JObject result = null;

                using (SOLNOTECHttp request = new SOLNOTECHttp(false, true) { onConsole = onConsole })
                {
                    request.Link(IntelliFireTexts.lookup(389863346) + address + IntelliFireTexts.lookup(389863356), 4, IntelliFireTexts.lookup(389863332));
                    string text = request.getString(IntelliFireTexts.lookup(389863327), 1);

                    // Only a 200 response with a body is parsed; otherwise result stays null and
                    // readSerial gets null.
                    if (request.Response != null && request.Response.StatusCode == HttpStatusCode.OK && !string.IsNullOrEmpty(text))
                    {
                        result = JObject.Parse(text);
                    }
                }

                string serial = IntelliFireFireplace.readSerial(result);

                if (serial == string.Empty)
                {
                    onConsole?.Invoke(IntelliFireTexts.lookup(389863306) + address + IntelliFireTexts.lookup(389863248));
                    return;
                }

                IntelliFireFireplace fireplace;

                lock (sync)
                {
                    fireplace = fireplaceList.FirstOrDefault(item => item.ID == serial);
                }

                if (fireplace == null)
                {
                    onConsole?.Invoke(IntelliFireTexts.lookup(389863224) + address + IntelliFireTexts.lookup(389863173) + serial + IntelliFireTexts.lookup(389862642));
                    return;
                }

                // State is saved only when the address actually changed.
                if (fireplace.Address != address)
                {
                    fireplace.setAddress(address);
                    saveState();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389862637), ex);
            }
        }

        /// <summary>
        /// Asks the polling helper for an immediate poll instead of reading on this thread.
        /// </summary>
        public void Refresh()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389862606));
            polling.PollNow();
        }

        /// <summary>
        /// Queues a read on the thread pool after a one-second pause, so the caller does not block.
        /// </summary>
        internal void readSoon(IntelliFireFireplace fireplace)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389862569) + fireplace.ID);

            ThreadPool.QueueUserWorkItem(delegate {
                Thread.Sleep(1000);
                read(fireplace);
            });
        }

        /// <summary>
        /// Runs on each timer tick. It refreshes the cloud when signed out or every cSearchEvery
        /// polls, and searches at set poll counts. It then reads every fireplace and reports
        /// success to the timer when at least one read worked.
        /// </summary>
        private void poll()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389862542));

            try
            {
                pollCount += 1;

                // With an empty login the cloud is never refreshed here, whatever the count.
                if (login != string.Empty && (!Cloud.isSignedIn || pollCount % cSearchEvery == 0))
                {
                    refreshCloud();
                }

                List<IntelliFireFireplace> fireplaces = Fireplaces;

                // On poll 20 both conditions hold; on poll 8 it searches only if some fireplace
                // has no local connection. The list is fetched again afterwards because the search
                // may have changed addresses.
                if (pollCount % cSearchEvery == 0 || (pollCount % cSearchSoon == 0 && fireplaces.Any(item => !item.isLocal)))
                {
                    search();
                    fireplaces = Fireplaces;
                }

                int updated = 0;

                foreach (IntelliFireFireplace fireplace in fireplaces)
                {
                    if (read(fireplace))
                    {
                        updated += 1;
                    }
                }

                // Any successful read keeps the timer at its normal rate; when every read fails,
                // Failed lets it back off.
                isOnline = updated > 0;

                if (updated > 0)
                {
                    polling.Succeeded();
                }
                else
                {
                    polling.Failed();
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389862542), ex);
            }
        }

        /// <summary>
        /// Reads one fireplace locally first, falling back to the cloud, and raises update for the
        /// fireplace and its light when their text form changed. Returns true when either source
        /// gave state.
        /// </summary>
        internal bool read(IntelliFireFireplace fireplace)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389862506) + fireplace.ID);
            string before = fireplace.ToString();
            string beforeLight = fireplace.Light?.ToString();
            JObject state = fireplace.readLocal();
            bool local = state != null;

            // A reply with a different serial means the address now belongs to another device, so
            // the address is cleared and the cloud is used instead.
            if (local && !string.Equals(IntelliFireFireplace.readSerial(state), fireplace.ID, StringComparison.OrdinalIgnoreCase))
            {
                onConsole?.Invoke(IntelliFireTexts.lookup(389862474) + fireplace.Address + IntelliFireTexts.lookup(389862443));
                fireplace.setAddress(string.Empty);
                state = null;
                local = false;
            }

            // Without a cloud session and without a local reply, the read fails.
            if (state == null && Cloud.isSignedIn)
            {
                state = Cloud.poll(fireplace.ID);
            }

            bool success = state != null;

            if (state != null)
            {
                fireplace.setFailCount(0);
                fireplace.setReachable(true);
                fireplace.applyPayload(state, local);
            }
            else
            {
                // Each failure adds one to the count; reachability is lost only once the count
                // reaches missedPolls.
                fireplace.setFailCount(fireplace.getFailCount() + 1);

                if (fireplace.getFailCount() >= missedPolls)
                {
                    fireplace.setReachable(false);
                }

                fireplace.updateAvailability();
            }

            // Called on every read, so a fireplace that becomes established later is reported
            // then.
            announce(fireplace);

            if (fireplace.ToString() != before)
            {
                update(fireplace);
            }

            // A light that did not exist before this read is not updated here; announce reports it
            // through onAdd.
            if (fireplace.Light != null && beforeLight != null && fireplace.Light.ToString() != beforeLight)
            {
                update(fireplace.Light);
            }

            return success;
        }

        /// <summary>
        /// Starts one background thread per fireplace ID when push is enabled. When the thread
        /// ends, its ID leaves both pushing and announced, so a later announce can start a new
        /// thread and report the fireplace again.
        /// </summary>
        private void startPush(IntelliFireFireplace fireplace)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389862908) + fireplace.Name);

            if (!usePush)
            {
                return;
            }

            lock (sync)
            {
                if (!pushing.Add(fireplace.ID))
                {
                    return;
                }
            }

            new Thread(() => {
                try
                {
                    pushLoop(fireplace);
                }
                finally
                {
                    lock (sync)
                    {
                        pushing.Remove(fireplace.ID);
                        announced.Remove(fireplace.ID);
                    }
                }
            }) { IsBackground = true, Name = IntelliFireTexts.lookup(389862878) + fireplace.ID }.Start();
        }

        /// <summary>
        /// Long-polls the cloud for one fireplace until the stopping event is set. It applies each
        /// state change, keeps at least cPushGap seconds between request starts, and backs off
        /// after failures.
        /// </summary>
        private void pushLoop(IntelliFireFireplace fireplace)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389862861) + fireplace.Name);

            SOLNOTECHttp request = null;
            int failures = 0;

            while (!stopping.WaitOne(0))
            {
                try
                {
                    // While signed out it checks again every 30 seconds, unless stopping is set
                    // first.
                    if (!Cloud.isSignedIn)
                    {
                        if (stopping.WaitOne(30000))
                        {
                            break;
                        }

                        continue;
                    }

                    // The client is reused across requests and recreated only after a failure; it
                    // is listed so Dispose can close it.
                    if (request == null)
                    {
                        request = Cloud.createClient(IntelliFireCloud.cLongPoll);

                        lock (requests)
                        {
                            requests.Add(request);
                        }
                    }

                    DateTime started = DateTime.UtcNow;
                    JObject state;
                    int status = Cloud.longPoll(request, fireplace.ID, out state);
                    int elapsed = (int)(DateTime.UtcNow - started).TotalSeconds;
                    // Spaces requests: a reply after 3 seconds waits 7 more, while one after 25
                    // seconds waits 0.
                    int waitSeconds = Math.Max(0, cPushGap - elapsed);

                    if (status == 200 && state != null)
                    {
                        failures = 0;
                        string before = fireplace.ToString();
                        string beforeLight = fireplace.Light?.ToString();
                        fireplace.setFailCount(0);
                        fireplace.setReachable(true);
                        fireplace.applyPayload(state, false);
                        announce(fireplace);

                        if (fireplace.ToString() != before)
                        {
                            update(fireplace);
                        }

                        if (fireplace.Light != null && beforeLight != null && fireplace.Light.ToString() != beforeLight)
                        {
                            update(fireplace.Light);
                        }
                    }
                    else if (status == (int)HttpStatusCode.RequestTimeout && elapsed >= cPushGap)
                    {
                        // A timeout after a full-length wait just means no change, so the client
                        // is kept and the next request starts at once. A timeout sooner than
                        // cPushGap counts as a failure.
                        failures = 0;
                    }
                    else
                    {
                        failures += 1;
                        // Backoff grows by 30 seconds per failure in a row and is capped at 300:
                        // 30, 60, 90, and from the tenth failure on, 300.
                        waitSeconds = Math.Min(300, 30 * failures);

                        lock (requests)
                        {
                            requests.Remove(request);
                        }

                        // A failed client is dropped and rebuilt on the next pass.
                        request.Dispose();
                        request = null;
                    }

                    // Returns early when Dispose sets the stopping event.
                    if (stopping.WaitOne(waitSeconds * 1000))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception keeps the current client and retries after 30 seconds, unless
                    // stopping is set first.
                    onException?.Invoke(IntelliFireTexts.lookup(389862830), ex);

                    if (stopping.WaitOne(30000))
                    {
                        break;
                    }
                }
            }

            onConsole?.Invoke(IntelliFireTexts.lookup(389862861) + fireplace.Name + IntelliFireTexts.lookup(389862794));
        }
    }
}

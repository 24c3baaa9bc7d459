/*
 * Represents one fireplace as a device: the parent controller creates it, feeds it status payloads
 * through applyPayload, and user commands arrive through the base-class overrides. Each command
 * goes through sendCommand. It first tries a challenge-signed post to the module's local HTTP
 * interface and falls back to the controller's cloud path. When a command succeeds, local fields
 * are updated at once and the controller is asked to publish and re-read. Raw module values (flame
 * 0-4, setpoint in 1/100 °C, numeric error codes) are translated to and from the exposed ranges
 * here, and the light child is updated from each payload. apiLock guards the connection and the
 * payload mapping, while commandLock serializes whole commands.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Base-class members such as flame, fanSpeed, setpoint, isOn and errors are the exposed view;
    /// state holds the last module snapshot they were derived from.
    /// </summary>
    public class IntelliFireFireplace : SOLNOTECFirePlaceDevice
    {
        #region Public Data

        /// <summary>
        /// Error codes that mark the module, or its ECM, as offline;
        /// IntelliFireState.isOfflineError checks for either, and updateAvailability then reports
        /// the device unavailable.
        /// </summary>
        public const int cErrorOffline = 642;
        public const int cErrorEcmOffline = 3269;
        /// <summary>
        /// Module-side upper bounds used to clamp payload values and outgoing commands; flame
        /// height 0-4 is exposed as 1-5.
        /// </summary>
        public const int cMaxHeight = 4;
        public const int cMaxFan = 4;
        public const int cMaxLight = 3;
        /// <summary>
        /// Highest value the thermostat command will send, in the module's 1/100 °C units, equal to
        /// cMaxCelsius × 100.
        /// </summary>
        public const int cMaxSetpoint = 3700;
        /// <summary>
        /// Longest sleep timer, in seconds as setSleepTimer uses it: 10800 is three hours.
        /// </summary>
        public const int cMaxTimer = 10800;
        /// <summary>
        /// Exposed setpoint range in whole degrees Celsius, applied both to polled setpoints and to
        /// setSetpoint.
        /// </summary>
        public const int cMinCelsius = 5;
        public const int cMaxCelsius = 37;

        /// <summary>
        /// Maps module error codes to display text; codes with no entry are shown as a looked-up
        /// prefix plus the number. Several codes share one text (2 and 130, 129 and 145), so lists
        /// built from it are de-duplicated.
        /// </summary>
        public static readonly Dictionary<int, string> errorCodes = new Dictionary<int, string>()
        {
            { 2, IntelliFireTexts.lookup(389861811) },
            { 130, IntelliFireTexts.lookup(389861811) },
            { 4, IntelliFireTexts.lookup(389861803) },
            { 6, IntelliFireTexts.lookup(389861785) },
            { 64, IntelliFireTexts.lookup(389861769) },
            { 129, IntelliFireTexts.lookup(389861731) },
            { 145, IntelliFireTexts.lookup(389861731) },
            { 132, IntelliFireTexts.lookup(389861720) },
            { 133, IntelliFireTexts.lookup(389861704) },
            { 134, IntelliFireTexts.lookup(389861695) },
            { 144, IntelliFireTexts.lookup(389861649) },
            { cErrorOffline, IntelliFireTexts.lookup(389861637) },
            { cErrorEcmOffline, IntelliFireTexts.lookup(389861117) }
        };

        #endregion

        #region Private Data

        /// <summary>
        /// Guards http and the mapping of a payload into this device; sendLocal holds it for the
        /// whole challenge-and-post exchange.
        /// </summary>
        private readonly object apiLock = new object();
        /// <summary>
        /// Serializes sendCommand so a local attempt and its cloud fallback finish before the next
        /// command starts; it is taken before apiLock, which sendLocal acquires inside it.
        /// </summary>
        private readonly object commandLock = new object();

        private readonly SOLNOTECIntelliFire controller;
        /// <summary>
        /// Connection to the module's local web interface; null when no address is set or after
        /// disconnect, and then local reads and commands return failure.
        /// </summary>
        private SOLNOTECHttp http;
        private int lastFanSpeed = 1;               // Remembered manual fan speed (1-4) for fan on/off toggling
        private String apiKey = String.Empty;       // Local API key
        private bool setpointHeld;                  // Locally-held setpoint has been changed and not yet re-sent (poll mustn't overwrite it)
        private String brand = String.Empty;        // Fireplace brand
        /// <summary>
        /// Last snapshot built by applyPayload, replaced as a whole rather than edited in place.
        /// </summary>
        private IntelliFireState state = new IntelliFireState();
        private IntelliFireLight light;
        /// <summary>
        /// Set once, by the first payload or by setFeatures; after that, capabilities and the name
        /// are no longer taken from the module.
        /// </summary>
        private bool established;
        private int failCount;
        /// <summary>
        /// Written by the controller through setReachable; updateAvailability combines it with the
        /// offline error codes.
        /// </summary>
        private bool reachable;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// An empty name falls back to a looked-up label plus the id, and the model text depends on
        /// whether a brand was passed. Ranges are set here, but most capability flags wait for
        /// setEstablished, so the device stays unavailable and uninitialized until the first
        /// payload or feature report.
        /// </summary>
        internal IntelliFireFireplace(SOLNOTECIntelliFire parent, String fireplaceId, String fireplaceName, String brand, String apiKey)
        {
            controller = parent;

            ID = fireplaceId;
            SerialNumber = fireplaceId;
            Name = String.IsNullOrEmpty(fireplaceName) ? IntelliFireTexts.lookup(389861391) + fireplaceId : fireplaceName;

            setBrand(brand ?? String.Empty);
            setApiKey(apiKey ?? String.Empty);

            Manufacturer = IntelliFireTexts.lookup(389861884);
            Model = String.IsNullOrEmpty(brand) ? IntelliFireTexts.lookup(389861827) : brand + IntelliFireTexts.lookup(389861842);

            isAvailable = false; // Not available until a local connection is made

            // Flame is exposed as 1-5 while the module uses 0-4; applyPayload and setFlame convert
            // by one.
            hasSetFlame = true;
            flame.min = 1.0;
            flame.max = 5.0;
            flame.step = 1.0;
            flame.value = 1.0;

            fanSpeed.min = 1.0;
            fanSpeed.max = cMaxFan;
            fanSpeed.step = 1.0;
            fanSpeed.value = 1.0;

            // The module stores its setpoint in 1/100 °C; exposed values are whole degrees between
            // cMinCelsius and cMaxCelsius.
            isCelsius = true;
            setpoint.min = cMinCelsius;
            setpoint.max = cMaxCelsius;
            setpoint.step = 1.0;
            setpoint.value = 22.0;

            sleepTimerMax = cMaxTimer;

            errorNames = errorCodes.Values.Distinct().ToList();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Hex text that hexDecode turns into key bytes when signing; an empty key stops sendLocal
        /// from trying the local path.
        /// </summary>
        public String ApiKey => apiKey;

        internal void setApiKey(string newValue)
        {
            apiKey = newValue;
        }

        public String Brand => brand;

        internal void setBrand(string newValue)
        {
            brand = newValue;
        }

        public IntelliFireState State => state;

        private void setState(IntelliFireState newValue)
        {
            state = newValue;
        }

        public IntelliFireLight Light => light;

        internal void setLight(IntelliFireLight newValue)
        {
            light = newValue;
        }

        public bool isEstablished => established;

        private void setEstablished(bool newValue)
        {
            established = newValue;
        }

        /// <summary>
        /// True once setAddress has stored a non-empty address.
        /// </summary>
        public bool isLocal => Address != String.Empty;

        /// <summary>
        /// Only stored here; the controller reads and writes it.
        /// </summary>
        internal int getFailCount()
        {
            return failCount;
        }

        internal void setFailCount(int newValue)
        {
            failCount = newValue;
        }

        internal bool getReachable()
        {
            return reachable;
        }

        internal void setReachable(bool newValue)
        {
            reachable = newValue;
        }

        public override string ToString()
        {
            return String.Format(IntelliFireTexts.lookup(389861086), Name, State, setpoint.value, Address, isAvailable);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Applies the reported capabilities: fan controls follow the fan feature, and thermostat
        /// plus room temperature follow the thermostat feature, while pilot and sleep timer are
        /// always offered. Marks the device established and initialized, which stops later payloads
        /// or setFeatures calls from changing these flags.
        /// </summary>
        private void setEstablished(bool fan, bool room)
        {
            hasFan = fan;
            hasSetFan = fan;
            hasPilot = true;
            hasSleepTimer = true;

            hasThermostat = room;
            hasRoomTemp = room;

            setEstablished(true);

            isInitialized = true;
        }

        /// <summary>
        /// Replaces the local connection. The old one is disposed under apiLock, the same lock
        /// readLocal and sendLocal hold while using it. A null or empty address leaves no
        /// connection: isLocal becomes false and local reads and commands fail, so sendCommand
        /// turns to the cloud.
        /// </summary>
        internal void setAddress(string ipAddress)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389861033) + ipAddress + IntelliFireTexts.lookup(389863656));

            lock (apiLock)
            {
                http?.Dispose();
                http = null;

                Address = ipAddress ?? String.Empty;
                // The URL wraps the address in looked-up prefix and suffix texts; it stays empty
                // when there is no address.
                URL = (Address == String.Empty) ? String.Empty : IntelliFireTexts.lookup(389863346) + Address + IntelliFireTexts.lookup(389863356);

                if (Address == String.Empty) return;

                http = new SOLNOTECHttp(false, true)
                {
                    onConsole = onConsole
                };

                http.Link(URL, 5, IntelliFireTexts.lookup(389863332));
            }
        }

        /// <summary>
        /// Lets the controller report capabilities before any payload arrives; it is ignored once
        /// established, and the light flag is only recorded in State.
        /// </summary>
        internal void setFeatures(bool featureFan, bool featureLight, bool featureThermostat)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389861016), Name, featureFan, featureLight, featureThermostat));

            lock (apiLock)
            {
                if (isEstablished) return;

                State.setFeatureFan(featureFan);
                State.setFeatureLight(featureLight);
                State.setFeatureThermostat(featureThermostat);

                setEstablished(featureFan, featureThermostat);
            }
        }

        /// <summary>
        /// Lets the light child publish its own change through the controller.
        /// </summary>
        internal void notifyChanged(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860958) + device.ID);

            controller.update(device);
        }

        internal void setConsole(Action<string> handler)
        {
            onConsole = handler;

            // http is copied to a local before the null check because setAddress and disconnect
            // can replace it under apiLock, which this method does not take.
            SOLNOTECHttp conn = http;
            if (conn != null) conn.onConsole = handler;

            IntelliFireLight light = Light;
            if (light != null) light.onConsole = handler;
        }

        /// <summary>
        /// Drops the local connection; until setAddress runs again, every command goes to the cloud
        /// fallback.
        /// </summary>
        internal void disconnect()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860942));

            lock (apiLock)
            {
                http?.Dispose();
                http = null;
            }
        }

        #endregion

        #region Local Fireplace API Methods

        // Reads the fireplace's own web interface
        internal JObject readLocal()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860926) + Address);

            // Returns null when there is no connection, the reply is not 200 OK, the body is
            // empty, or parsing fails; only the last case is reported through onException. The GET
            // runs under apiLock so it cannot overlap a command exchange on the same connection.
            try
            {
                lock (apiLock)
                {
                    SOLNOTECHttp conn = http;
                    if (conn == null) return null;

                    string body = conn.getString(IntelliFireTexts.lookup(389863327), 1);
                    if (conn.Response == null || conn.Response.StatusCode != HttpStatusCode.OK || String.IsNullOrEmpty(body)) return null;

                    // JObject.Parse throws if the body is not a JSON object, and the catch below
                    // turns that into a null result.
                    return JObject.Parse(body);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860909), e);
            }

            return null;
        }

        // Reads one field from the JSON payload as an integer (tolerating string-encoded and decimal values)
        internal static long readLong(JObject payload, string key, long defaultValue)
        {
            // A missing key or a JSON null yields defaultValue. Otherwise the text is tried as an
            // integer, then as a decimal rounded with Math.Round's default to-even rule ("3.6"
            // gives 4, "2.5" gives 2). Last, it is compared case-insensitively with one looked-up
            // word that counts as 1, and anything else yields defaultValue.
            JToken token = payload[key];
            if (token == null || token.Type == JTokenType.Null) return defaultValue;

            long lVal;
            double dVal;
            string sVal = token.ToString();

            if (Int64.TryParse(sVal, NumberStyles.Integer, CultureInfo.InvariantCulture, out lVal)) return lVal;
            if (Double.TryParse(sVal, NumberStyles.Float, CultureInfo.InvariantCulture, out dVal)) return (long)Math.Round(dVal);

            if (String.Equals(sVal, IntelliFireTexts.lookup(389860867), StringComparison.OrdinalIgnoreCase)) return 1;

            return defaultValue;
        }

        internal static string readSerial(JObject payload)
        {
            // Returns the trimmed serial field, or an empty string for a null payload or a missing
            // field.
            if (payload == null) return String.Empty;
            return ((string)payload[IntelliFireTexts.lookup(389863130)] ?? String.Empty).Trim();
        }

        // Maps a decoded payload into this instance + its light child (hierarchy: fireplace -> light)
        internal void applyPayload(JObject payload, bool fromModule)
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860878) + (fromModule ? IntelliFireTexts.lookup(389861349) : IntelliFireTexts.lookup(389861369)));
            // A null payload leaves the current state and every exposed value untouched.
            if (payload == null) return;

            try
            {
                // A new IntelliFireState is filled completely and only then swapped in by
                // setState, so State holds either the previous snapshot or the finished new one.
                lock (apiLock)
                {
                    IntelliFireState state = new IntelliFireState();

                    state.setPower(readLong(payload, IntelliFireTexts.lookup(389861334), 0) != 0);
                    state.setPilot(readLong(payload, IntelliFireTexts.lookup(389861314), 0) != 0);
                    state.setHot(readLong(payload, IntelliFireTexts.lookup(389861326), 0) != 0);

                    // Height, fan and light are clamped to 0..cMaxHeight, 0..cMaxFan and
                    // 0..cMaxLight, so a height reading of 7 becomes 4; the other numbers are
                    // stored as sent.
                    state.setHeight((int)Math.Max(0, Math.Min(cMaxHeight, readLong(payload, IntelliFireTexts.lookup(389861300), 0))));
                    state.setFanSpeed((int)Math.Max(0, Math.Min(cMaxFan, readLong(payload, IntelliFireTexts.lookup(389861281), 0))));
                    state.setLight((int)Math.Max(0, Math.Min(cMaxLight, readLong(payload, IntelliFireTexts.lookup(389863043), 0))));
                    state.setThermostat(readLong(payload, IntelliFireTexts.lookup(389863055), 0) != 0);
                    state.setSetpoint((int)readLong(payload, IntelliFireTexts.lookup(389861264), 0));
                    state.setTemperature((int)readLong(payload, IntelliFireTexts.lookup(389861251), 0));
                    state.setTimer(readLong(payload, IntelliFireTexts.lookup(389861233), 0) != 0);
                    state.setTimeRemaining((int)readLong(payload, IntelliFireTexts.lookup(389861245), 0));
                    state.setPrepurge((int)readLong(payload, IntelliFireTexts.lookup(389861201), 0));
                    state.setBattery((int)readLong(payload, IntelliFireTexts.lookup(389861184), 0));

                    state.setFeatureLight(readLong(payload, IntelliFireTexts.lookup(389861170), 0) != 0);
                    state.setFeatureFan(readLong(payload, IntelliFireTexts.lookup(389861158), 0) != 0);
                    state.setFeatureThermostat(readLong(payload, IntelliFireTexts.lookup(389861140), 0) != 0);
                    state.setPowerVent(readLong(payload, IntelliFireTexts.lookup(389861133), 0) != 0);
                    state.setIpAddress(((string)payload[IntelliFireTexts.lookup(389860578)] ?? String.Empty).Trim());
                    // Each of these three reads one key; if it is missing or unreadable, it falls
                    // back to a second key and then to 0.
                    state.setConnectionQuality((int)readLong(payload, IntelliFireTexts.lookup(389860561), readLong(payload, IntelliFireTexts.lookup(389860558), 0)));
                    state.setDowntime((int)readLong(payload, IntelliFireTexts.lookup(389860526), readLong(payload, IntelliFireTexts.lookup(389860505), 0)));
                    state.setUptime((int)readLong(payload, IntelliFireTexts.lookup(389860467), readLong(payload, IntelliFireTexts.lookup(389860476), 0)));

                    state.setUpdated(DateTime.UtcNow);
                    state.setFromModule(fromModule);

                    // Error entries that do not parse as integers are skipped, and a payload
                    // without the array gives an empty list.
                    JArray errorsArray = payload[IntelliFireTexts.lookup(389860432)] as JArray;
                    if (errorsArray != null)
                    {
                        foreach (JToken entry in errorsArray)
                        {
                            int errorCode;
                            if (Int32.TryParse(entry.ToString(), out errorCode)) state.errors.Add(errorCode);
                        }
                    }

                    // Firmware comes from the first of two keys that is present; with neither, the
                    // previous FirmwareVersion is kept.
                    String firmware = (string)payload[IntelliFireTexts.lookup(389860445)] ?? (string)payload[IntelliFireTexts.lookup(389860402)] ?? String.Empty;
                    if (firmware != String.Empty) FirmwareVersion = firmware;

                    String moduleName = ((string)payload[IntelliFireTexts.lookup(389863111)] ?? String.Empty).Trim();
                    // The module's own name replaces Name only while the device is not yet
                    // established, which is normally the first payload.
                    if (moduleName != String.Empty && !isEstablished) Name = moduleName;

                    setState(state);

                    // The first payload fixes the capabilities; later feature values in State do
                    // not change them.
                    if (!isEstablished)
                    {
                        setEstablished(state.featureFan, state.featureThermostat);
                    }

                    isOn = state.power;
                    // Module height 0-4 becomes flame 1-5, so height 2 shows as 3.
                    flame.value = state.height + 1;
                    fanIsOn = state.fanSpeed > 0;

                    // A zero fan speed only clears fanIsOn; fanSpeed.value and lastFanSpeed keep
                    // the last non-zero speed so setFanOn can restore it.
                    if (state.fanSpeed > 0)
                    {
                        lastFanSpeed = state.fanSpeed;
                        fanSpeed.value = state.fanSpeed;
                    }

                    pilot = state.pilot;
                    thermostatOn = state.thermostat;
                    // The hold is released before the conversion below, so a payload with the
                    // thermostat on overwrites a staged setpoint with the device's own value. That
                    // conversion reads 1/100 °C: 2160 gives 21.6, which rounds to 22 and is
                    // clamped to 5-37. A reported 0 leaves the exposed setpoint unchanged.
                    if (state.thermostat) setpointHeld = false; // A device-confirmed on-state releases the local setpoint hold

                    // The local setpoint wins over a stale poll state while it is held
                    if (state.setpoint > 0 && !setpointHeld) setpoint.value = Math.Max(cMinCelsius, Math.Min(cMaxCelsius, Math.Round(state.setpoint / 100.0)));

                    roomTemp = state.temperature;
                    // The remaining time is exposed only while the timer flag is set; otherwise it
                    // is 0.
                    sleepTimer = state.timer ? state.timeRemaining : 0;

                    // Unknown codes become a looked-up prefix plus the number; Distinct removes
                    // repeats, including codes that share one text.
                    errors = state.errors.Select(code => errorCodes.TryGetValue(code, out String text) ? text : (IntelliFireTexts.lookup(389860439) + code.ToString())).Distinct().ToList(); // Error text by module sub-error
                }

                // The light update and the availability check run after apiLock is released, using
                // the State just swapped in; the light child may not exist yet.
                Light?.setLevel(State.light);
                updateAvailability();
            }
            catch (Exception e)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860396), e);
            }
        }

        internal void updateAvailability()
        {
            // The device is available only while the controller marks it reachable and the current
            // State carries neither offline code; the light child follows the same value.
            bool avail = getReachable() && !State.isOfflineError;
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860382), Name, avail));
            isAvailable = avail;

            IntelliFireLight light = Light;
            if (light != null) light.isAvailable = avail;
        }

        // The error state exposed as data: the module's sub-error list mapped to human-readable text
        public List<string> errorText()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860835));
            // Returns a copy, so callers can change the list without touching errors.
            return errors.ToList();
        }

        // Challenge response: SHA256(key || SHA256(key || challenge || payload)), key and challenge hex-decoded
        public static String response(String apiKey, String challenge, String command, long value)
        {
            // Both hex strings are decoded to raw bytes. The signed payload is the UTF-8 text of
            // the command and value formatted with a looked-up pattern, so the same command with
            // another value gets another signature. Each of the 32 result bytes is then written
            // out with a looked-up format string.
            byte[] keyBytes = hexDecode(apiKey);
            byte[] challengeBytes = hexDecode(challenge);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(string.Format(IntelliFireTexts.lookup(389860817), command, value));

            byte[] firstHash;
            using (SHA256 sha = SHA256.Create()) firstHash = sha.ComputeHash(keyBytes.Concat(challengeBytes).Concat(payloadBytes).ToArray());

            byte[] secondHash;
            using (SHA256 sha = SHA256.Create()) secondHash = sha.ComputeHash(keyBytes.Concat(firstHash).ToArray());

            return String.Concat(secondHash.Select(b => b.ToString(IntelliFireTexts.lookup(389860753))));
        }

        // Hex-encoded ASCII -> raw bytes
        private static byte[] hexDecode(String value)
        {
            // A null input acts as empty and gives no bytes. An odd trailing character is dropped
            // because the length is halved: "abc" gives one byte, from "ab". A non-hex pair makes
            // Convert.ToByte throw FormatException, which reaches sendLocal's catch.
            value = (value ?? String.Empty).Trim();

            byte[] bytes = new byte[value.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(value.Substring(i * 2, 2), 16);

            return bytes;
        }

        // Sends one challenge-signed command to the local module; a 403 (stale challenge) is retried with a fresh challenge
        private bool sendLocal(string name, long value)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860790), Name, name, value));

            string userId = controller.userId;
            // Without an API key or a user id from the controller, no local attempt is made and
            // sendCommand falls back to the cloud.
            if (ApiKey == String.Empty || userId == String.Empty) return false;

            try
            {
                lock (apiLock)
                {
                    SOLNOTECHttp conn = http;
                    if (conn == null) return false;

                    // Each attempt fetches a new challenge and signs against it. A 2xx reply
                    // succeeds and a 403 loops for a fresh challenge. Any other status, a failed
                    // challenge fetch, or three 403s in a row returns false.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        string challenge = (conn.getString(IntelliFireTexts.lookup(389860767), 1) ?? String.Empty).Trim();
                        if (challenge == String.Empty || conn.Response == null || conn.Response.StatusCode != HttpStatusCode.OK) return false;

                        string signature = response(ApiKey, challenge, name, value);
                        conn.postString(IntelliFireTexts.lookup(389860723), String.Format(IntelliFireTexts.lookup(389860734), name, value, userId, signature), null, IntelliFireTexts.lookup(389862030));

                        // A missing response counts as status 0, which is neither success nor 403,
                        // so the loop ends.
                        int status = conn.Response == null ? 0 : (int)conn.Response.StatusCode;
                        if (status >= 200 && status < 300) return true;
                        if (status != 403) return false;
                    }
                }
            }
            catch (Exception e)
            {
                onException?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860684), e);
            }

            return false;
        }

        /// <summary>
        /// name is the command sent to the local module and cloudName the one sent through the
        /// controller's cloud path; several callers pass the same text for both. Returns false, and
        /// raises controller.onError, only when both paths fail; callers update local fields only
        /// on true.
        /// </summary>
        internal bool sendCommand(string name, string cloudName, long value)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860642), Name, name, cloudName, value));

            lock (commandLock)
            {
                bool accepted = sendLocal(name, value);
                if (!accepted) accepted = controller.cloudCommand(this, cloudName, value); // Cloud command fallback

                if (!accepted)
                {
                    controller.onError?.Invoke(String.Format(IntelliFireTexts.lookup(389860618), Name, name, value));
                }

                return accepted;
            }
        }

        #endregion

        #region Class Commands

        /// <summary>
        /// controller.update publishes the local change at once, and readSoon asks for a read so
        /// the module's own report then confirms or corrects it.
        /// </summary>
        private void notify()
        {
            controller.update(this);    // Device state change
            controller.readSoon(this);  // Request HTTP update
        }

        public override void setClose()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860021));

            if (!sendCommand(IntelliFireTexts.lookup(389861334), IntelliFireTexts.lookup(389861334), 1)) return; // Fireplace on

            isOn = true;
            notify();
        }

        public override void setOpen()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860015));

            // Sends the same command as setClose with 0 instead of 1, turning the fireplace off.
            if (!sendCommand(IntelliFireTexts.lookup(389861334), IntelliFireTexts.lookup(389861334), 0)) return;

            isOn = false;
            notify();
        }

        public override void setFlame(long value)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389859969), Name, value));

            // Out-of-range requests are clamped first, so 7 becomes 5 and is sent as 4.
            value = Math.Max(1, Math.Min(5, value));
            if (!sendCommand(IntelliFireTexts.lookup(389859941), IntelliFireTexts.lookup(389861300), value - 1)) return; // Flame is exposed 1-5, module 0-4

            flame.value = value;
            notify();
        }

        public override void setFanOn()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389859928));
            setFanSpeed(lastFanSpeed); // Back to the remembered manual speed
        }

        public override void setFanOff()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389859913));
            setFanSpeed(0);
        }

        public override void setFanSpeed(long value)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389859903), Name, value));

            // Clamped to 0..cMaxFan, so -1 turns the fan off and 9 sends 4. A speed of 0 leaves
            // fanSpeed.value and lastFanSpeed unchanged so setFanOn can return to it.
            value = Math.Max(0, Math.Min(cMaxFan, value));
            if (!sendCommand(IntelliFireTexts.lookup(389859846), IntelliFireTexts.lookup(389861281), value)) return; // 0 = off, otherwise 1-4

            fanIsOn = value > 0;
            if (value > 0)
            {
                lastFanSpeed = (int)value;
                fanSpeed.value = value;
            }

            notify();
        }

        /// <summary>
        /// Used by the light child, which sets its own level and notifies the controller after a
        /// true result; this method only clamps to 0..cMaxLight, sends, and schedules a read.
        /// </summary>
        internal bool setLightLevel(long value)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860342), Name, value));

            value = Math.Max(0, Math.Min(cMaxLight, value));
            if (!sendCommand(IntelliFireTexts.lookup(389863043), IntelliFireTexts.lookup(389863043), value)) return false;

            controller.readSoon(this);

            return true;
        }

        public override void setPilot(bool on)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860314), Name, on));

            if (!sendCommand(IntelliFireTexts.lookup(389861314), IntelliFireTexts.lookup(389861314), on ? 1 : 0)) return;

            pilot = on;
            notify();
        }

        public override void setThermostat(bool on)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860286), Name, on));

            // Turning on sends the current setpoint scaled by 100 and capped at cMaxSetpoint, so
            // 22 °C sends 2200. Turning off sends 0 to the same setpoint command rather than a
            // separate switch.
            long target = on ? Math.Min(cMaxSetpoint, (long)Math.Round(setpoint.value * 100.0)) : 0; // Setpoint in 1/100 units
            if (!sendCommand(IntelliFireTexts.lookup(389860231), IntelliFireTexts.lookup(389861264), target)) return;

            thermostatOn = on;
            notify();
        }

        public override void setSetpoint(double temp)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860221), Name, temp));

            // Rounded to whole degrees and then clamped, so 21.6 becomes 22 and 40 becomes 37.
            temp = Math.Max(cMinCelsius, Math.Min(cMaxCelsius, Math.Round(temp)));

            // Nothing is sent while the thermostat is off; setThermostat(true) later sends this
            // value, and applyPayload keeps it until a payload reports the thermostat on.
            if (!thermostatOn)
            {
                // Stage it locally and hold it ahead of the next poll
                setpoint.value = temp;
                setpointHeld = true;
                controller.update(this);
                return;
            }

            // temp is already a whole number here, so temp × 100 is exact and never exceeds
            // cMaxSetpoint; 22 sends 2200.
            if (!sendCommand(IntelliFireTexts.lookup(389860231), IntelliFireTexts.lookup(389861264), (long)(temp * 100.0))) return;

            setpoint.value = temp;
            notify();
        }

        public override void setSleepTimer(long seconds)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389860164), Name, seconds));

            // Truncated to whole minutes and clamped, so 125 becomes 120, 20000 becomes 10800, and
            // negative values become 0.
            seconds = Math.Max(0, Math.Min(cMaxTimer, (seconds / 60) * 60));
            if (!sendCommand(IntelliFireTexts.lookup(389860141), IntelliFireTexts.lookup(389860141), seconds)) return;

            sleepTimer = seconds;
            notify();
        }

        /// <summary>
        /// The result is ignored and no local field changes; a failure still reaches
        /// controller.onError through sendCommand.
        /// </summary>
        public void setSoftReset()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389860102));

            sendCommand(IntelliFireTexts.lookup(389859579), IntelliFireTexts.lookup(389859579), 1);
        }

        public void setBeep()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389859560));

            sendCommand(IntelliFireTexts.lookup(389859544), IntelliFireTexts.lookup(389859544), 1);
        }

        public override void pollingUpdate()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389861050) + Name + IntelliFireTexts.lookup(389859527));

            // Polling is handed to controller.Refresh; this device reads nothing itself here.
            controller.Refresh();
        }

        #endregion
    }
}

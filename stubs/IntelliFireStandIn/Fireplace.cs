// Stand-in for the IntelliFire WiFi module and the IntelliFire cloud, which cannot be had here.
// Fireplace: one fireplace's state in memory (the keys of the module's /poll) and the commands that change it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace IntelliFireStandIn
{
    public class Fireplace
    {
        // The numeric /poll keys in the order /poll gives them, with the range a value must be in
        static readonly (string key, long min, long max)[] numberKeys =
        {
            ("power", 0, 1), ("pilot", 0, 1), ("hot", 0, 1), ("height", 0, 4), ("fanspeed", 0, 4), ("light", 0, 3),
            ("thermostat", 0, 1), ("setpoint", 0, long.MaxValue), ("temperature", long.MinValue, long.MaxValue),
            ("timer", 0, 1), ("timeremaining", 0, long.MaxValue), ("prepurge", 0, 1), ("battery", 0, 1),
            ("feature_light", 0, 1), ("feature_fan", 0, 1), ("feature_thermostat", 0, 1), ("power_vent", 0, 1),
            ("connection_quality", long.MinValue, long.MaxValue), ("downtime", 0, long.MaxValue), ("uptime", 0, long.MaxValue)
        };

        // Commands: local (module) name, cloud name, the /poll key it sets
        static readonly (string local, string cloud, string key)[] commands =
        {
            ("power", "power", "power"), ("pilot", "pilot", "pilot"), ("flame_height", "height", "height"),
            ("fan_speed", "fanspeed", "fanspeed"), ("light", "light", "light"), ("thermostat_setpoint", "setpoint", "setpoint"),
            ("timer", "timer", "timer"), ("soft_reset", "soft_reset", null), ("beep", "beep", null)
        };

        readonly object sync = new object();
        readonly Dictionary<string, long> numbers = new Dictionary<string, long>();
        readonly List<int> errors = new List<int>();
        long version;
        string nameText, ipv4 = "127.0.0.1", fwVerStr = "0.9.5", fwVersion = "0x00090500";

        public string serial { get; }
        public string brand { get; set; }
        public string apiKey { get; set; }
        public string name { get { lock (sync) return nameText; } set { lock (sync) nameText = value; } }
        public string ipv4_address { get { lock (sync) return ipv4; } set { lock (sync) ipv4 = value; } }

        public Fireplace(string serial = "3C71BF2A9E04", string name = "Living Room", string brand = "Heat & Glo",
            string apiKey = "5A8C1E3F7B2D4096E1F3A5C7B9D0E2F4")
        {
            this.serial = serial;
            nameText = name;
            this.brand = brand;
            this.apiKey = apiKey;
            foreach (var k in numberKeys) numbers[k.key] = 0;
            numbers["height"] = 2;
            numbers["setpoint"] = 2200;
            numbers["temperature"] = 21;
            numbers["feature_light"] = 1;
            numbers["feature_fan"] = 1;
            numbers["feature_thermostat"] = 1;
            numbers["connection_quality"] = 90;
            numbers["uptime"] = 3600;
        }

        // Goes up by one on every applied command or typed change (a long poll waits for it to move)
        public long changes { get { lock (sync) return version; } }

        public long get(string key) { lock (sync) return numbers[key]; }

        // The module's /poll JSON (the cloud's poll_post gives the same)
        public string poll()
        {
            lock (sync)
            {
                JObject o = new JObject { ["serial"] = serial, ["name"] = nameText };
                foreach (var k in numberKeys) o[k.key] = numbers[k.key];
                o["ipv4_address"] = ipv4;
                o["errors"] = new JArray(errors.ToArray());
                o["fw_ver_str"] = fwVerStr;
                o["fw_version"] = fwVersion;
                return o.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        public static bool isLocalCommand(string command) => commands.Any(c => c.local == command);
        public static bool isCloudCommand(string command) => commands.Any(c => c.cloud == command);

        // Applies a command by its local or cloud name; returns "key=value" as applied, ArgumentException if unknown or out of range
        public string applyCommand(string command, long value)
        {
            var c = commands.FirstOrDefault(x => x.local == command || x.cloud == command);
            if (c.local == null) throw new ArgumentException("unknown command " + command);
            lock (sync)
            {
                if (c.key == null)
                {
                    if (value != 1) throw new ArgumentException(command + " takes 1, not " + value);
                }
                else if (c.key == "setpoint")
                {
                    if (value < 0) throw new ArgumentException("setpoint out of range: " + value);
                    numbers["thermostat"] = value == 0 ? 0 : 1;
                    if (value != 0) numbers["setpoint"] = value;
                }
                else if (c.key == "timer")
                {
                    if (value < 0) throw new ArgumentException("timer out of range: " + value);
                    numbers["timer"] = value == 0 ? 0 : 1;
                    numbers["timeremaining"] = value;
                }
                else store(c.key, value);
                changed();
            }
            return command + "=" + value;
        }

        // Sets one state key from text, as if someone used the remote: "height 3", "name Den", "error 642", "error 0" (clears errors)
        public string set(string line)
        {
            string[] parts = (line ?? "").Trim().Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) throw new ArgumentException("expected KEY VALUE");
            string key = parts[0].ToLowerInvariant(), text = parts[1].Trim();
            lock (sync)
            {
                switch (key)
                {
                    case "name": nameText = text; break;
                    case "ipv4_address": ipv4 = text; break;
                    case "fw_ver_str": fwVerStr = text; break;
                    case "fw_version": fwVersion = text; break;
                    case "error":
                    case "errors":
                        int code = (int)number(text);
                        if (code == 0) errors.Clear();
                        else if (!errors.Contains(code)) errors.Add(code);
                        break;
                    default:
                        if (!numbers.ContainsKey(key)) throw new ArgumentException("unknown key " + key);
                        store(key, number(text));
                        break;
                }
                changed();
            }
            return key + "=" + text;
        }

        // Waits until the version is past 'since' (true) or the time is up (false)
        public bool waitForChange(long since, int milliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (sync)
            {
                while (version <= since)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) return false;
                    Monitor.Wait(sync, left);
                }
                return true;
            }
        }

        // The module's challenge response: lowercase hex of SHA256(key || SHA256(key || challenge || "post:command=NAME&value=N"))
        public static string signature(string apiKey, string challenge, string command, string value)
        {
            byte[] key = Convert.FromHexString(apiKey.Trim());
            byte[] payload = Encoding.UTF8.GetBytes("post:command=" + command + "&value=" + value);
            byte[] inner = SHA256.HashData(key.Concat(Convert.FromHexString(challenge.Trim())).Concat(payload).ToArray());
            return Convert.ToHexString(SHA256.HashData(key.Concat(inner).ToArray())).ToLowerInvariant();
        }

        void store(string key, long value)
        {
            var k = numberKeys.First(x => x.key == key);
            if (value < k.min || value > k.max) throw new ArgumentException(key + " out of range: " + value);
            numbers[key] = value;
        }

        void changed()
        {
            version++;
            Monitor.PulseAll(sync);
        }

        internal static long number(string text)
        {
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v)) throw new ArgumentException("not a number: " + text);
            return v;
        }
    }
}

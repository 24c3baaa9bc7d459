using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using IntelliFireStandIn;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.IntelliFire.Platform;
using Xunit;

namespace IntelliFire.Tests
{
    // The driver as Crestron Home runs it, against the module and cloud stand-in (run inside a network namespace)
    public class IntelliFireTests : IDisposable
    {
        private readonly StandIn standIn = new StandIn();
        private readonly CrestronHome home = new CrestronHome((args, resources) => new Platform(args, resources));
        /// <summary>
        /// Written under a lock by the onLog handler set in the constructor; tests look for exact
        /// lines in it, such as "applied local flame_height=3".
        /// </summary>
        private readonly List<string> log = new List<string>();

        public IntelliFireTests()
        {
            standIn.onLog = text => { lock (log) log.Add(text); };
            standIn.startModule("127.0.0.1", 80);
            standIn.startDiscovery();
            standIn.startCloud(StandIn.freePort());
            home.start();
        }

        public void Dispose()
        {
            home.Dispose();
            standIn.Dispose();
        }

        private Fireplace module => standIn.Fireplaces[0];
        /// <summary>
        /// Both are null until setup pairs them, since paired gives the default value when no
        /// device of that type exists.
        /// </summary>
        private CPLLCSDKPairedFirePlace fireplace => paired<CPLLCSDKPairedFirePlace>();
        private CPLLCSDKPairedLight light => paired<CPLLCSDKPairedLight>();

        private T paired<T>()
        {
            // Enumerates under a lock on PairedDevices and returns the first device of type T, or
            // null when none is paired yet; the waitFor in the restart test relies on that null.
            lock (home.PairedDevices) return home.PairedDevices.Values.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Gives the setup's errors keyed by item, or null when setup succeeds, as the tests assert
        /// after a good apply. The username and password go into the items named IPAddressKey and
        /// LocalAPIKeyKey, which are the keys setupErrorsMarkTheirItems checks.
        /// </summary>
        private ConfigurationItemErrors apply(string username = "user@example.com", string password = "secret", string advanced = "")
        {
            return home.apply("Connect To Fireplace", new Dictionary<string, DriverEntityValue?>
            {
                ["IPAddressKey"] = username,
                ["LocalAPIKeyKey"] = password,
                ["AdvancedSetupKey"] = advanced,
                ["MockUrlKey"] = standIn.cloudUrl
            });
        }

        private static bool waitFor(Func<bool> condition, int seconds = 5)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end) Thread.Sleep(100);
            // Checks every 100 ms until the condition holds or the time runs out, then evaluates
            // it once more, so the result reflects the state at the end rather than the last check
            // inside the loop.
            return condition();
        }

        private void poll()
        {
            fireplace.pollingUpdate();
            // The outcome is read right after this returns, with no condition to wait on, so the
            // fixed 1.5 s pause is what gives the poll time to land; the unavailability test calls
            // this twice to count two polls.
            Thread.Sleep(1500);
        }

        [Fact]
        public void setupSignsInFindsTheModuleAndPairsFireplaceAndLight()
        {
            Assert.Null(apply());
            Assert.Equal("127.0.0.1", fireplace.Address);
            Assert.True(fireplace.isAvailable);
            Assert.Equal(module.serial, fireplace.ID);
            Assert.Equal(3, fireplace.flame.value);
            Assert.True(light.isAvailable);
            Assert.Contains(module.serial, home.Stored["Initialized"].ToString());
        }

        [Fact]
        public void setupErrorsMarkTheirItems()
        {
            // An empty username is expected to mark both credential items INVALID_AUTH, while a
            // wrong password marks only LocalAPIKeyKey.
            ConfigurationItemErrors errors = apply(username: "");
            Assert.Equal("INVALID_AUTH", errors["IPAddressKey"]);
            Assert.Equal("INVALID_AUTH", errors["LocalAPIKeyKey"]);

            Assert.Equal("INVALID_AUTH", apply(password: "wrong")["LocalAPIKeyKey"]);

            // "fireplace" is not an address, so the advanced list fails with INVALID_IP_ADDRESS on
            // its own item and the sign-in item stays free of errors.
            errors = apply(advanced: "127.0.0.1 fireplace");
            Assert.Equal("INVALID_IP_ADDRESS", errors["AdvancedSetupKey"]);
            Assert.False(errors.ContainsKey("IPAddressKey"));
        }

        [Fact]
        public void restartRestoresTheFireplaceFromTheSavedState()
        {
            Assert.Null(apply());
            // With cloud and discovery stopped only the module still answers, so after the restart
            // the fireplace has to come back from the saved state and the module alone.
            standIn.stopCloud();
            standIn.stopDiscovery();

            home.restart();

            Assert.True(waitFor(() => fireplace != null && fireplace.isAvailable));
            Assert.Equal("127.0.0.1", fireplace.Address);
            Assert.NotNull(light);
        }

        [Fact]
        public void commandsGoToTheModuleSignedThenThroughTheCloud()
        {
            Assert.Null(apply());
            // Both commands go to the module first. setClose is expected to leave power at 1, and
            // setFlame(4) sends the local command flame_height with 3, one below the driver's
            // level.
            fireplace.setClose();
            fireplace.setFlame(4);
            Assert.Equal(1, module.get("power"));
            Assert.Equal(3, module.get("height"));
            Assert.Contains("applied local flame_height=3", log);

            // With the module stopped, the same kind of command goes to the cloud under its cloud
            // name height, and the driver still reports the flame level it asked for.
            standIn.stopModule();
            fireplace.setFlame(5);
            Assert.Equal(4, module.get("height"));
            Assert.Contains("applied cloud height=4", log);
            Assert.Equal(5, fireplace.flame.value);
        }

        [Fact]
        public void lightTurnsOnOffAndDims()
        {
            Assert.Null(apply());
            light.I = 60;
            light.setI();
            Assert.Equal(2, module.get("light"));

            light.setOff();
            Assert.Equal(0, module.get("light"));
            Assert.False(light.isOn);

            light.setOn();
            Assert.Equal(2, module.get("light"));
            Assert.True(light.isOn);
            Assert.Equal(2, ((IntelliFireLight)light.Device).IScale.toDevice(light.I));
        }

        [Fact]
        public void stateFollowsTheLongPollThenPolling()
        {
            Assert.Null(apply());
            Thread.Sleep(500);
            standIn.change("height 4");
            Assert.True(waitFor(() => fireplace.flame.value == 5));

            standIn.change("fanspeed 2");
            fireplace.pollingUpdate();
            Assert.True(waitFor(() => fireplace.fanIsOn && fireplace.fanSpeed.value == 2, 3));

            standIn.change("fw_ver_str 1.0.2");       // read by a poll, though no reported state changes
            poll();
            fireplace.pollingUpdate();
            Assert.Equal("1.0.2", fireplace.FirmwareVersion);
        }

        [Fact]
        public void fireplaceGoesUnavailableOnAnOfflineErrorOrMissedPolls()
        {
            Assert.Null(apply());
            standIn.change("error 642");
            standIn.change("error 999");
            poll();
            Assert.False(fireplace.isAvailable);
            Assert.False(light.isAvailable);
            Assert.Equal(new[] { "Offline", "Error 999" }, fireplace.errors);

            standIn.change("error 0");
            poll();
            Assert.True(fireplace.isAvailable);

            // With module and cloud both gone, the first failed poll still leaves the fireplace
            // available and the second turns it unavailable.
            standIn.stopModule();
            standIn.stopCloud();
            poll();
            Assert.True(fireplace.isAvailable);
            poll();
            Assert.False(fireplace.isAvailable);
        }

        [Fact]
        public void setpointIsHeldWhileTheThermostatIsOff()
        {
            Assert.Null(apply());
            fireplace.setSetpoint(25.4);
            Assert.Equal(2200, module.get("setpoint"));
            poll();
            Assert.Equal(25, fireplace.setpoint.value);

            fireplace.setThermostat(true);
            Assert.Equal(2500, module.get("setpoint"));
            Assert.Equal(1, module.get("thermostat"));
        }

        [Fact]
        public void commandValuesAreClamped()
        {
            Assert.Null(apply());
            fireplace.setFlame(9);
            Assert.Equal(4, module.get("height"));
            fireplace.setFanSpeed(7);
            Assert.Equal(4, module.get("fanspeed"));
            fireplace.setSleepTimer(20000);
            Assert.Equal(10800, module.get("timeremaining"));
            fireplace.setSleepTimer(125);
            Assert.Equal(120, module.get("timeremaining"));
        }

        [Fact]
        public void onlyAddressesWithAValidPortAreModuleAddresses()
        {
            int invalid = 0;
            using SOLNOTECIntelliFire controller = new SOLNOTECIntelliFire { discoverySeconds = 1, onInvalidIP = () => invalid++ };
            controller.Link("", "", new[] { "127.0.0.1", "127.0.0.1:80", " 127.0.0.1:65535 ", "127.0.0.1:0", "127.0.0.1:65536", "fireplace", "127.0.0.1:80:1" });
            Assert.Equal(4, invalid);
        }

        [Fact]
        public void challengeResponseIsTheDoubleKeyedHash()
        {
            Assert.Equal("c02ed64ef9764731dc3d4d40446059d110b47e8afcb094f9cd2901cbee05de3e",
                IntelliFireFireplace.response("5A8C1E3F7B2D4096E1F3A5C7B9D0E2F4", "00112233445566778899AABBCCDDEEFF", "power", 1));
        }

        [Fact]
        public void readLongTakesNumbersTextDecimalsAndTrue()
        {
            // Covers each JSON shape: a number, a numeric string, a decimal string that is rounded
            // (2.6 gives 3), TRUE in capitals as 1, and non-numeric text, null and a missing key
            // all falling back to the default -1.
            JObject payload = JObject.Parse("{\"a\":3,\"b\":\"4\",\"c\":\"2.6\",\"d\":\"TRUE\",\"e\":\"x\",\"f\":null}");
            Assert.Equal(3, IntelliFireFireplace.readLong(payload, "a", -1));
            Assert.Equal(4, IntelliFireFireplace.readLong(payload, "b", -1));
            Assert.Equal(3, IntelliFireFireplace.readLong(payload, "c", -1));
            Assert.Equal(1, IntelliFireFireplace.readLong(payload, "d", -1));
            Assert.Equal(-1, IntelliFireFireplace.readLong(payload, "e", -1));
            Assert.Equal(-1, IntelliFireFireplace.readLong(payload, "f", -1));
            Assert.Equal(-1, IntelliFireFireplace.readLong(payload, "g", -1));
        }

        [Fact]
        public void everyStringTableIdUsedHasItsText()
        {
            // Five parent steps up from the test output directory reach the folder holding src.
            // Every lookup call with a literal number is collected, without duplicates.
            string src = Path.Combine(AppContext.BaseDirectory, "../../../../../src");
            List<int> ids = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => Regex.Matches(File.ReadAllText(file), @"IntelliFireTexts\.lookup\((\d+)\)").Select(match => int.Parse(match.Groups[1].Value)))
                .Distinct().ToList();
            // The count is fixed, so adding or removing a used id without updating 150 fails here;
            // each id must also give non-empty text.
            Assert.Equal(150, ids.Count);
            Assert.DoesNotContain(ids, id => IntelliFireTexts.lookup(id) == string.Empty);
        }
    }
}

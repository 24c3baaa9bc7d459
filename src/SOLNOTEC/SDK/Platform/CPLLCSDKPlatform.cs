/*
 * A base class for a platform driver. It gathers configuration errors, links them to item keys,
 * and keeps paired devices until they are handed to the host. ioKeys is not assigned in this class
 * and must be set before ApplyConfigurationItems or handleApplyConfigurationItemsReturn runs. A
 * configuration pass clears Errors and takes the values; invalidIPAddress and
 * invalidUsernamePassword record codes; handleApplyConfigurationItemsReturn turns them into
 * per-key errors. Devices are registered by ID with establishPairedDevice, and onEnd hands each
 * one to the host once. onUpdate refreshes a device's paired copy, and Dispose forgets all pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Misc;

namespace SOLNOTEC.SDK.Platform
{
    // The maker's platform driver base: configuration through CPLLCIO, paired devices handed to the host
    public abstract class CPLLCSDKPlatform : APlatformDriver, ICPLLCOwner
    {
        /// <summary>
        /// Error codes that ioKeys.errorsOn can link to item keys.
        /// </summary>
        public const string cInvalidIP = "INVALID_IP_ADDRESS";
        public const string cInvalidAuth = "INVALID_AUTH";

        public bool console;
        public Action<string> onConsole;

        protected CPLLCIO ioKeys;
        protected readonly List<string> Errors = new List<string>();

        private readonly string driverName;
        private readonly object pairedLock = new object();
        /// <summary>
        /// paired, categories and handed are keyed by device ID and always used together under
        /// pairedLock. handed holds the IDs already given to the host.
        /// </summary>
        private readonly Dictionary<string, SOLNOTECBaseDevice> paired = new Dictionary<string, SOLNOTECBaseDevice>();
        private readonly Dictionary<string, string> categories = new Dictionary<string, string>();
        private readonly HashSet<string> handed = new HashSet<string>();

        protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice deviceSettings, string driverName, string description) : base(args, resources)
        {
            this.driverName = driverName;
            // Debug output is on only when the host supplies a console handler.
            console = resources?.Console != null;
            // A virtual call made from the constructor, so an override runs before the subclass
            // constructor body.
            handleDebug();
            onConsole?.Invoke($"{driverName} {description} {deviceSettings?.URL}");
        }

        public bool isTesting => console;

        public void toConsole(string message)
        {
            Resources?.Console?.Invoke(driverName + " " + message);
        }

        public void onException(string message, Exception e)
        {
            toConsole(message + " " + e);
        }

        public void onError(string message)
        {
            toConsole("Error: " + message);
        }

        public void invalidIPAddress()
        {
            onConsole?.Invoke("Invalid IP Address");
            lock (Errors)
            {
                Errors.Add(cInvalidIP);
            }
        }

        public void invalidUsernamePassword()
        {
            onConsole?.Invoke("Invalid Username/Password");
            lock (Errors)
            {
                Errors.Add(cInvalidAuth);
            }
        }

        protected virtual void handleDebug()
        {
            // toConsole prefixes each message with the driver name.
            onConsole = console ? toConsole : null;
        }

        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"Apply Configuration {action} {stepId}");

            lock (Errors)
            {
                // Errors are cleared at each apply, so codes from an earlier apply do not mark
                // items again.
                Errors.Clear();
            }

            ioKeys.takeValues(values);

            // The base implementation reports no errors.
            return null;
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            onConsole?.Invoke("Apply Configuration Return");

            ConfigurationItemErrors result = new ConfigurationItemErrors();

            lock (Errors)
            {
                // Distinct maps a code recorded twice only once. When two codes mark the same key,
                // the later one in Errors wins. For example, [INVALID_IP_ADDRESS, INVALID_AUTH],
                // both linked to one key, leaves INVALID_AUTH on that key.
                foreach (string error in Errors.Distinct())
                {
                    foreach (string key in ioKeys.errorKeys(error))
                    {
                        result[key] = error;
                    }
                }
            }

            // Null means nothing is marked.
            return result.Count == 0 ? null : result;
        }

        protected bool filterPairedDevice(SOLNOTECBaseDevice device)
        {
            lock (pairedLock)
            {
                return paired.ContainsKey(device.ID);
            }
        }

        protected void establishPairedDevice(SOLNOTECBaseDevice pairedDevice, SOLNOTECBaseDevice device, string category)
        {
            onConsole?.Invoke($"Establish Paired {device.ID} {category}");

            lock (pairedLock)
            {
                // Establishing an ID again replaces its pair and category. An ID already handed is
                // not handed again by onEnd, so the host keeps the object it first received.
                paired[device.ID] = pairedDevice;
                categories[device.ID] = category;
            }
        }

        // The device changed: its paired device follows
        protected void onUpdate(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Update Paired {device.ID}");

            try
            {
                SOLNOTECBaseDevice pairedDevice;

                lock (pairedLock)
                {
                    // pairedDevice stays null for an unknown ID, and the casts below then skip it.
                    // Only the fireplace and light pair types are refreshed.
                    paired.TryGetValue(device.ID, out pairedDevice);
                }

                (pairedDevice as CPLLCSDKPairedFirePlace)?.refresh();
                (pairedDevice as CPLLCSDKPairedLight)?.refresh();
            }
            catch (Exception e)
            {
                onException("Update Paired", e);
            }
        }

        // Hands the paired devices established so far to the host
        protected void onEnd()
        {
            onConsole?.Invoke("Hand Paired Devices");

            List<(string key, string category, SOLNOTECBaseDevice device)> fresh;

            lock (pairedLock)
            {
                // handed.Add is true only the first time, so each ID is handed once until Dispose.
                // ToList runs the query, and with it the Add calls, inside the lock.
                fresh = paired.Where(item => handed.Add(item.Key)).Select(item => (item.Key, categories[item.Key], item.Value)).ToList();
            }

            foreach ((string key, string category, SOLNOTECBaseDevice device) in fresh)
            {
                // The host is called outside pairedLock.
                AddPairedDevice(key, category, device);
            }
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose");

            lock (pairedLock)
            {
                paired.Clear();
                categories.Clear();
                // Clearing handed means that a later establish and onEnd would hand the device
                // again.
                handed.Clear();
            }

            base.Dispose();
        }
    }
}

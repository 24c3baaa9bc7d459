/*
 * Driver platform that links to a fireplace module and exposes its fireplaces and lights as paired
 * devices. The constructor builds the configuration step, with credentials, optional module
 * addresses, temperature scale and a saved state slot, and routes the connection object's
 * callbacks to this class. Configuration is applied on the first pass or on leaving the connection
 * step. At that point the entered values are compared with the last attempt, and only when they
 * differ is the link started, reusing any state saved for the same username. The connection object
 * then reports devices through onAdd, bracketed by onBegin and onEnd, and hands back state to
 * persist through Saved.
 */
using System;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Misc;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.License;

namespace SOLNOTEC.SDK.IntelliFire.Platform
{
    public class Platform : CPLLCSDKPlatform
    {
        /// <summary>
        /// Connection object: linking, callbacks and console output all go through it, and it is
        /// disposed with the platform.
        /// </summary>
        private readonly SOLNOTECIntelliFire fireplaceIO = new SOLNOTECIntelliFire();
        /// <summary>
        /// Lock shared by onBegin, onAdd and onEnd so the withAdvanced flag and the completion call
        /// stay consistent.
        /// </summary>
        private readonly object heldOff = new object();

        /// <summary>
        /// Set from the development license check; when true, it adds a mock cloud URL field whose
        /// value is passed to the link.
        /// </summary>
        private readonly bool mocking = false;
        /// <summary>
        /// The last credential string that was linked; it is set to null after a failed attempt so
        /// the same values are tried again.
        /// </summary>
        private string prevConfig;

        /// <summary>
        /// Username of the current link, set before linking so Saved can tag the stored state with
        /// it.
        /// </summary>
        private string prevUsername = string.Empty;
        /// <summary>
        /// True between onBegin and onEnd; while it is set, onAdd does not signal completion after
        /// each device.
        /// </summary>
        private bool withAdvanced;

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources) : base(args, resources, deviceSettings, "Intellifire_Gen_4", "Connects to IntelliFire V4 Fireplace and Accessories.")
        {
            try
            {
                // Any exception here goes to onException instead of escaping the constructor.
                mocking = License.SOLNOTECLicenseFiles.isDevelopment();

                addStepForIO();
                addRemoteChangeHandlerForIO();
            }
            catch (Exception ex)
            {
                onException($"Exception Creating driver.", ex);
            }
        }
        #region Device Settings

        private static SOLNOTECBaseDevice deviceSettings = new SOLNOTECBaseDevice()
        {
            Name = "Get Local Key From https://github.com/example-user/intellifire4py#usage",
            URL = "https://github.com/example-user/intellifire4py#usage"
        };
        #endregion

        public override void Dispose()
        {
            onConsole?.Invoke($"Disposing ...");
            fireplaceIO.Dispose();
            base.Dispose();
        }
        protected override void handleDebug()
        {
            onConsole?.Invoke($"Hanlde Debug ...");
            base.handleDebug();
            // Reapplies the current console to the connection object after base debug handling.
            fireplaceIO.setConsole(onConsole);
        }
        private void addStepForIO()
        {
            onConsole?.Invoke($"Add IO ...");
            ioKeys = new CPLLCIO(GetConfigurationItemProvider(), GetConfigurationItemProviderEventSource());

            if (console)
            {
                ioKeys.onConsole = toConsole;
            }

            ioKeys.onException = onException;
            ioKeys.addStep("Connect To Fireplace");
            ioKeys.addLM(deviceSettings.URL);

            // The key IPAddressKey holds what the form labels Username, and LocalAPIKeyKey holds
            // Password; INVALID_AUTH flags both, and INVALID_IP_ADDRESS flags the advanced field.
            ioKeys.addString("IPAddressKey", "Username", string.Empty, string.Empty, false, false);
            ioKeys.addString("LocalAPIKeyKey", "Password", string.Empty, string.Empty, false, false);
            ioKeys.errorsOn("INVALID_AUTH", new string[] { "IPAddressKey", "LocalAPIKeyKey" });

            ioKeys.addString("AdvancedSetupKey", "Advanced Setup (module IP addresses, optional)", string.Empty, string.Empty, false, false);
            ioKeys.errorsOn("INVALID_IP_ADDRESS", new string[] { "AdvancedSetupKey" });

            ioKeys.addTempScale(true);

            if (mocking)
            {
                ioKeys.addString("MockUrlKey", "⚠️ Cloud Url (use http://127.0.0.1:18577/poll without trailing /)", string.Empty, string.Empty, false, false);
            }

            // Slot holding the username and the state joined by a newline; Saved writes it and
            // pullInit reads it.
            ioKeys.addSaved<string>("Initialized", string.Empty);

            CPLLCIO.fillIn(ioKeys.Args.Definition.Items);

            // The controller routes applied values to ApplyConfigurationItems and is also handed
            // to ioKeys.
            ConfigurationController = new DelegateDataDrivenConfigurationController(ioKeys.Args, this.ApplyConfigurationItems);
            ioKeys.ConfigurationController = ConfigurationController;
        }

        private void addRemoteChangeHandlerForIO()
        {
            onConsole?.Invoke($"Add Remote ...");
            // Every connection callback goes to a member of this class; onAdd and onEnd resolve to
            // the hiding versions below.
            fireplaceIO.onException = onException;
            fireplaceIO.onError = onError;
            fireplaceIO.onInvalidIP = invalidIPAddress;
            fireplaceIO.onInvalidLogin = invalidUsernamePassword;
            fireplaceIO.onSaved = Saved;
            fireplaceIO.onAdd = onAdd;
            fireplaceIO.onUpdate = onUpdate;
            fireplaceIO.onBegin = onBegin;
            fireplaceIO.onEnd = onEnd;
            fireplaceIO.setConsole(onConsole);
        }

        private void Saved(string state)
        {
            onConsole?.Invoke($"Saved Current ...");

            try
            {
                // Stored as username, newline, state, so user1 and S give user1\nS and pullInit
                // can tell whose state it is.
                ioKeys.storeSaved("Initialized", prevUsername + "\n" + state, ConfigurationController);
            }
            catch (Exception ex)
            {
                onException($"Saved Current ...", ex);
            }
        }

        private string pullInit(string username)
        {
            onConsole?.Invoke($"Pulling Initialized...");

            string item = ioKeys.getSaved<string>("Initialized", string.Empty) ?? string.Empty;

            int index = item.IndexOf('\n');

            // No newline, an empty username part, or a different username (compared ignoring case)
            // gives empty state. For example, user1\nS read for USER1 gives S, and read for user2
            // gives empty.
            if (index <= 0 || !item.Substring(0, index).Equals(username, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return item.Substring(index + 1);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"Intellifire_Gen_4 Apply Configuration Steps...,{action},{stepId}");

            try
            {
                // The learn-more step has nothing to apply.
                if (stepId == CPLLCIO.cLearnMore)
                {
                    return null;
                }

                base.ApplyConfigurationItems(action, stepId, values);

                // On Next For First Tine Only
                if ((action == DataDrivenConfigurationController.ApplyConfigurationAction.Initial || (action == DataDrivenConfigurationController.ApplyConfigurationAction.NextStep && stepId == "Connect To Fireplace")) && Errors.Count == 0)
                {
                    // Runs on the initial apply or when leaving the connection step, and only if
                    // base handling left no errors.
                    string username = (ioKeys.getString("IPAddressKey") ?? string.Empty).Trim();
                    string password = ioKeys.getString("LocalAPIKeyKey") ?? string.Empty;
                    string advanced = (ioKeys.getString("AdvancedSetupKey") ?? string.Empty).Trim();
                    string url = mocking ? (ioKeys.getString("MockUrlKey") ?? string.Empty).Trim() : string.Empty;

                    // A tab-separated key built from all inputs; the link only restarts when it
                    // differs from the last one.
                    string config = username + ",\t" + password + ",\t" + advanced + ",\t" + url;

                    if (config != prevConfig)
                    {
                        prevConfig = config;
                        addNewDevice(username, password, advanced, url);

                        if (Errors.Count != 0)
                        {
                            // Clearing prevConfig after errors lets the same values be tried again
                            // on the next apply.
                            prevConfig = null;
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                onException($"Exception Applying Configuration", ex);
            }

            // Also reached after a caught exception, so every path returns through the same
            // helper.
            return handleApplyConfigurationItemsReturn();
        }

        private void addNewDevice(string username, string password, string advanced, string url)
        {
            onConsole?.Invoke($"Add New\t{username},\t{advanced},\t{url}...");

            try
            {
                prevUsername = username;
                fireplaceIO.cloudUrl = url;
                // Advanced addresses are split on commas, semicolons or spaces, with empty entries
                // dropped: "a, b;c" gives a, b and c.
                IEnumerable<string> addresses = advanced.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Saved state is only reused when it was stored for this username.
                fireplaceIO.Link(username, password, addresses, pullInit(username));
            }
            catch (Exception ex)
            {
                onException($"Exception Adding", ex);
            }
        }

        /// <summary>
        /// new private hides the base member; it clears the batch flag and signals completion under
        /// the lock.
        /// </summary>
        new private void onEnd()
        {
            onConsole?.Invoke($"onEnd/Unlocking...");

            lock (heldOff)
            {
                withAdvanced = false;
                base.onEnd();
            }
        }

        new private void onAdd(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Adding Paired {device.ID}_{device.Name}.");

            try
            {
                lock (heldOff)
                {
                    // Devices that are filtered out return before any completion signal.
                    if (filterPairedDevice(device))
                    {
                        return;
                    }

                    IntelliFireFireplace fireplace = device as IntelliFireFireplace;
                    IntelliFireLight light = device as IntelliFireLight;

                    if (fireplace != null)
                    {
                        // Only fireplaces and lights become paired controls; any other type
                        // returns without signalling completion.
                        CPLLCSDKPairedFirePlace control = new CPLLCSDKPairedFirePlace(this, fireplace, console);
                        establishPairedDevice(control, device, control.UxCategory);
                    }
                    else if (light != null)
                    {
                        CPLLCSDKPairedLight control = new CPLLCSDKPairedLight(this, light, console, null);
                        establishPairedDevice(control, device, control.UxCategory);
                    }
                    else
                    {
                        return;
                    }

                    // Outside a begin/end batch, each added device signals completion at once;
                    // inside one, onEnd signals it once at the end.
                    if (!withAdvanced)
                    {
                        base.onEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                onException($"Exception Adding Paired Device.", ex);
            }
        }

        private void onBegin()
        {
            // Marks the start of a batch, which onEnd closes.
            lock (heldOff)
            {
                withAdvanced = true;
            }
        }
    }

}

// Stand-in for Crestron Home, the host program that loads this driver, which cannot be had here.
// It does the host's part only: creates the driver, applies a configuration step, keeps the applied
// and stored values across a restart, and receives the paired devices.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK
{
    public class CrestronHome : IDisposable
    {
        private readonly Func<DriverControllerCreationArgs, DriverImplementationResources, APlatformDriver> create;
        private readonly Dictionary<string, DriverEntityValue> stored = new Dictionary<string, DriverEntityValue>();
        private string appliedStep;

        public CrestronHome(Func<DriverControllerCreationArgs, DriverImplementationResources, APlatformDriver> create, Action<string> console = null)
        {
            this.create = create;
            Resources = new DriverImplementationResources { Console = console };
        }

        public DriverImplementationResources Resources { get; }

        public APlatformDriver Driver { get; private set; }

        public Dictionary<string, object> PairedDevices { get; } = new Dictionary<string, object>();

        public IDictionary<string, DriverEntityValue> Stored => stored;

        // Creates the driver; one configured before is given its stored values again (Initial)
        public ConfigurationItemErrors start()
        {
            lock (PairedDevices)
            {
                PairedDevices.Clear();
            }

            Driver = create(new DriverControllerCreationArgs(stored), Resources);
            Driver.PairedDeviceAdded = (id, category, device) =>
            {
                lock (PairedDevices)
                {
                    PairedDevices[id] = device;
                }
            };

            if (appliedStep == null)
            {
                return null;
            }

            Dictionary<string, DriverEntityValue?> values;
            lock (stored)
            {
                values = stored.ToDictionary(item => item.Key, item => (DriverEntityValue?)item.Value);
            }

            return Driver.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.Initial, appliedStep, values);
        }

        // Applies a step's values as a person does in the setup; the host keeps them when accepted
        public ConfigurationItemErrors apply(string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            ConfigurationItemErrors errors = Driver.ConfigurationController.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.NextStep, stepId, values);

            if (errors == null)
            {
                appliedStep = stepId;
                lock (stored)
                {
                    foreach (KeyValuePair<string, DriverEntityValue?> item in values.Where(item => item.Value.HasValue))
                    {
                        stored[item.Key] = item.Value.Value;
                    }
                }
            }

            return errors;
        }

        public ConfigurationItemErrors restart()
        {
            Driver?.Dispose();
            return start();
        }

        public void Dispose()
        {
            Driver?.Dispose();
            Driver = null;
        }
    }
}

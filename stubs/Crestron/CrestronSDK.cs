// Stand-in for the Crestron Home SDK (the host program that loads this driver), which cannot be had here.
// Only the types and members that the driver and the SOLNOTEC/CPLLC layer call; written from those callers.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.SimplSharp
{
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    // One configuration item value: text, bool or number
    public struct DriverEntityValue
    {
        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static implicit operator DriverEntityValue(string value) => new DriverEntityValue(value);
        public static implicit operator DriverEntityValue(bool value) => new DriverEntityValue(value);

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    // Item key -> error text, returned by a configuration step
    public class ConfigurationItemErrors : Dictionary<string, string>
    {
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    // The steps and items a driver defines for its configuration
    public class ConfigurationArgs
    {
        public ConfigurationDefinition Definition { get; } = new ConfigurationDefinition();
    }

    public class ConfigurationDefinition
    {
        public List<ConfigurationStep> Steps { get; } = new List<ConfigurationStep>();
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class ConfigurationStep
    {
        public string Id { get; set; } = string.Empty;
    }

    public class ConfigurationItem
    {
        public string Key { get; set; } = string.Empty;
        public string StepId { get; set; } = string.Empty;
        public string Label { get; set; }
        public string Hint { get; set; }
        public string Type { get; set; } = "Text";
        public DriverEntityValue? Default { get; set; }
        public bool Required { get; set; }
        public bool Secret { get; set; }
        public bool Visible { get; set; } = true;
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    // What the host hands a driver at creation: the values it stored for this driver before
    public class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(IDictionary<string, DriverEntityValue> storedValues)
        {
            StoredValues = storedValues;
        }

        public IDictionary<string, DriverEntityValue> StoredValues { get; }
    }

    // The host's services for a driver: its console (null when debugging is off)
    public class DriverImplementationResources
    {
        public Action<string> Console { get; set; }
    }

    // Reads the host's stored item values, and stores new ones
    public class ConfigurationItemProvider
    {
        private readonly IDictionary<string, DriverEntityValue> values;
        private readonly ConfigurationItemProviderEventSource events;

        internal ConfigurationItemProvider(IDictionary<string, DriverEntityValue> values, ConfigurationItemProviderEventSource events)
        {
            this.values = values;
            this.events = events;
        }

        public bool TryGetValue(string key, out DriverEntityValue value)
        {
            lock (values)
            {
                return values.TryGetValue(key, out value);
            }
        }

        public void SetValue(string key, DriverEntityValue value)
        {
            lock (values)
            {
                values[key] = value;
            }

            events.ValueChanged?.Invoke(key);
        }
    }

    // Tells of changed stored item values
    public class ConfigurationItemProviderEventSource
    {
        public Action<string> ValueChanged;
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Initial, NextStep }

        // The host applies one step's values; null when there is no error
        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;

        public DelegateDataDrivenConfigurationController(ConfigurationArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }

    // The host's base of a platform driver
    public abstract class APlatformDriver : IDisposable
    {
        private readonly ConfigurationItemProviderEventSource events = new ConfigurationItemProviderEventSource();
        private readonly ConfigurationItemProvider provider;

        protected APlatformDriver(DriverControllerCreationArgs args, DriverImplementationResources resources)
        {
            provider = new ConfigurationItemProvider(args.StoredValues, events);
            Resources = resources;
        }

        public DriverImplementationResources Resources { get; }

        public DataDrivenConfigurationController ConfigurationController { get; protected set; }

        // The host receives a paired device here
        public Action<string, string, object> PairedDeviceAdded;

        protected ConfigurationItemProvider GetConfigurationItemProvider() => provider;

        protected ConfigurationItemProviderEventSource GetConfigurationItemProviderEventSource() => events;

        protected void AddPairedDevice(string id, string category, object device)
        {
            PairedDeviceAdded?.Invoke(id, category, device);
        }

        public virtual void Dispose()
        {
        }
    }
}

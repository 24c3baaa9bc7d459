/*
 * Builds the driver's configuration definition in Args and holds the values the host applies.
 * addStep sets the current step, and each addString, addTempScale and addSaved item that follows
 * is filed under it, so a step must be added before its items. takeValues merges applied values
 * that getString reads back. getSaved and storeSaved go through the host's provider instead, so
 * those values outlast a restart. errorsOn links an error code to the item keys it marks, which
 * the platform reads through errorKeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Misc
{
    // The driver's configuration: its steps and items, the values the host applies, and saved values the host keeps
    public class CPLLCIO
    {
        public const string cLearnMore = "Learn More";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public DataDrivenConfigurationController ConfigurationController;

        private readonly ConfigurationItemProvider provider;
        /// <summary>
        /// Values from every apply so far, guarded by lock(values).
        /// </summary>
        private readonly Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
        /// <summary>
        /// Error code to the item keys it marks.
        /// </summary>
        private readonly Dictionary<string, string[]> errors = new Dictionary<string, string[]>();
        /// <summary>
        /// Items added before any addStep get an empty StepId.
        /// </summary>
        private string step = string.Empty;

        public CPLLCIO(ConfigurationItemProvider provider, ConfigurationItemProviderEventSource eventSource)
        {
            this.provider = provider;
            // Changes the provider reports are only logged.
            eventSource.ValueChanged += key => onConsole?.Invoke("CPLLCIO stored " + key);
        }

        public ConfigurationArgs Args { get; } = new ConfigurationArgs();

        public void addStep(string id)
        {
            onConsole?.Invoke("CPLLCIO addStep " + id);
            step = id;
            Args.Definition.Steps.Add(new ConfigurationStep { Id = id });
        }

        // A closing step that only links to where to learn more
        public void addLM(string url)
        {
            onConsole?.Invoke("CPLLCIO addLM " + url);
            Args.Definition.Steps.Add(new ConfigurationStep { Id = cLearnMore });
            // The Learn More step is always appended after the steps already added. It does not
            // change the current step, so items added later still go to the previous step.
            Args.Definition.Items.Add(new ConfigurationItem { Key = "LearnMoreKey", StepId = cLearnMore, Type = "Link", Default = url });
        }

        public void addString(string key, string label, string defaultValue, string hint, bool required, bool secret)
        {
            onConsole?.Invoke("CPLLCIO addString " + key);
            Args.Definition.Items.Add(new ConfigurationItem { Key = key, StepId = step, Label = label, Default = defaultValue, Hint = hint, Required = required, Secret = secret });
        }

        public void addTempScale(bool celsius)
        {
            onConsole?.Invoke("CPLLCIO addTempScale " + celsius);
            Args.Definition.Items.Add(new ConfigurationItem { Key = "CelsiusKey", StepId = step, Label = "Celsius", Type = "Bool", Default = celsius });
        }

        public void addSaved<T>(string key, T defaultValue)
        {
            onConsole?.Invoke("CPLLCIO addSaved " + key);
            // Saved items are hidden and hold the default wrapped in a DriverEntityValue.
            Args.Definition.Items.Add(new ConfigurationItem { Key = key, StepId = step, Default = new DriverEntityValue(defaultValue), Visible = false });
        }

        // The errors that mark these items
        public void errorsOn(string error, string[] keys)
        {
            // A second call for the same error replaces its keys.
            errors[error] = keys;
        }

        internal IEnumerable<string> errorKeys(string error)
        {
            // An unknown error gives an empty array, so the caller's loop adds nothing.
            return errors.TryGetValue(error, out string[] keys) ? keys : new string[0];
        }

        internal void takeValues(IDictionary<string, DriverEntityValue?> applied)
        {
            lock (values)
            {
                // A null dictionary counts as empty. Applied keys overwrite earlier values, and
                // keys not in this apply keep their old values.
                foreach (KeyValuePair<string, DriverEntityValue?> item in applied ?? new Dictionary<string, DriverEntityValue?>())
                {
                    values[item.Key] = item.Value;
                }
            }
        }

        public string getString(string key)
        {
            lock (values)
            {
                // Returns null when the key was never applied or was applied as null; otherwise it
                // returns the value's ToString.
                return values.TryGetValue(key, out DriverEntityValue? value) && value.HasValue ? value.Value.ToString() : null;
            }
        }

        public T getSaved<T>(string key, T defaultValue)
        {
            try
            {
                if (provider.TryGetValue(key, out DriverEntityValue value) && value.Value != null)
                {
                    // Converts the stored value to T, for example a stored long 5 to an int when T
                    // is int. A failed conversion throws, is reported to onException, and
                    // defaultValue is returned.
                    return (T)Convert.ChangeType(value.Value, typeof(T));
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCIO getSaved " + key, e);
            }

            return defaultValue;
        }

        // The host keeps the value across a restart
        public void storeSaved<T>(string key, T value, DataDrivenConfigurationController controller)
        {
            onConsole?.Invoke("CPLLCIO storeSaved " + key);
            provider.SetValue(key, new DriverEntityValue(value));
        }

        // Every item gets a label
        public static void fillIn(List<ConfigurationItem> items)
        {
            // An item with no label gets its key as label, for example a hidden saved item.
            foreach (ConfigurationItem item in items.Where(item => string.IsNullOrEmpty(item.Label)))
            {
                item.Label = item.Key;
            }
        }
    }
}

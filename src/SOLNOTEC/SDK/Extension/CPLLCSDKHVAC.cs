/*
 * Wraps an HVAC device so it can be shown in a chosen temperature scale, Celsius or Fahrenheit,
 * whatever scale the wrapped device uses. The constructor copies identity and mode lists from the
 * device. Refresh then pulls live state across, converting temperatures with toShown and snapping
 * setpoint ranges to the shown step. Commands go the other way: setpoint setters and push methods
 * convert through toDevice, snapping to the device range's step and clamping to its limits. Mode,
 * fan, swing, smart, slab and sync calls pass straight through, and shown values only follow the
 * device when refresh is called again.
 */
using System;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;

#region Additional Namespaces
namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKHVACScaled : CPLLCHVACDevice
    {
        /// <summary>
        /// Owner is only read for its isTesting flag, which decides whether console messages are
        /// written.
        /// </summary>
        private ICPLLCOwner owner = null;
        private CPLLCHVACDevice device = null;

        public CPLLCSDKHVACScaled(ICPLLCOwner owner, CPLLCHVACDevice device, bool celsius)
        {
            setOwner(owner);
            setDevice(device);

            // Setup Scaled
            isCentigrade = celsius;
            // isCentigrade is set first because refresh, called last, compares it with the
            // device's scale in every conversion.
            ID = device.ID;
            Name = device.Name;
            Manufacturer = device.Manufacturer;
            Model = device.Model;
            modes = device.modes;
            fanModes = device.fanModes;
            swingModes = device.swingModes;
            smartModes = device.smartModes;

            refresh();
        }

        public CPLLCHVACDevice Device
        {
            get
            {
                return device;
            }
        }

        private void setDevice(CPLLCHVACDevice newValue)
        {
            device = newValue;
        }

        private ICPLLCOwner getOwner()
        {
            return owner;
        }

        private void setOwner(ICPLLCOwner newValue)
        {
            owner = newValue;
        }

        private Action<string> getConsole()
        {
            // ?? binds tighter than ?:, so messages are written when there is no owner or the
            // owner reports isTesting; otherwise null turns every ?.Invoke into a no-op.
            return getOwner()?.isTesting ?? true ? onConsole : null;
        }

        private double getStep()
        {
            // Setpoint granularity in the shown scale: half degrees for Celsius, whole degrees for
            // Fahrenheit.
            return isCentigrade ? 0.5 : 1;
        }

        public void refresh()
        {
            getConsole()?.Invoke($"{Name} Refreshing scaled from device {Device}");
            isOn = Device.isOn;
            isAvailable = Device.isAvailable;
            isInitialized = Device.isInitialized;

            hasThermostat = Device.hasThermostat;
            hasSync = Device.hasSync;

            hasCurrentTemp = Device.hasCurrentTemp;
            hasHumidity = Device.hasHumidity;

            useSingleSetPoint = Device.useSingleSetPoint;
            humidity = Device.humidity;

            hasSlab = Device.hasSlab;
            hasSlabSwitch = Device.hasSlabSwitch;
            slabOn = Device.slabOn;
            hasFloorTemp = Device.hasFloorTemp;
            // Measured temperatures are converted and rounded to one decimal, but not snapped to a
            // step.
            floorTemp = Math.Round(toShown(Device.floorTemp), 1);

            fanSpeed = Device.fanSpeed;

            currentMode = Device.currentMode;
            currentFanMode = Device.currentFanMode;
            currentSwing = Device.currentSwing;
            currentSmart = Device.currentSmart;

            currentTemp = Math.Round(toShown(Device.currentTemp), 1);
            // Setpoint ranges go through valid, which converts the limits and the value and snaps
            // them to the shown step.
            heat = valid(Device.heat);
            cool = valid(Device.cool);
            auto = valid(Device.auto);
            slab = valid(Device.slab);
        }

        public double toShown(double value)
        {
            // Converts only when the two scales differ. Shown Fahrenheit over a Celsius device
            // gives value*9/5+32, so 20 becomes 68; the other case converts Fahrenheit to Celsius,
            // so 68 becomes 20.
            if (isCentigrade == Device.isCentigrade) return value;
            if (!isCentigrade) return value * 9 / 5 + 32;
            return (value - 32) * 5 / 9;
        }

        public double toDevice(double value)
        {
            // Inverse of toShown: for a Celsius device shown in Fahrenheit, 71 becomes
            // (71-32)*5/9, about 21.67.
            if (isCentigrade == Device.isCentigrade) return value;
            if (!isCentigrade) return (value - 32) * 5 / 9;
            return value * 9 / 5 + 32;
        }

        public double toDevice(double value, SOLNOTECRange range)
        {

            // The step comes from the device range, or falls back to the default for the device's
            // scale. Example: 71 shown in Fahrenheit, range 16..30 with step 0.5, gives 21.67;
            // this snaps to 21.5, which is inside the limits, so 21.5 is sent.
            double step = range.step > 0 ? range.step : Device.isCentigrade ? 0.5 : 1;

            return Math.Min(Math.Max(CPNearest(toDevice(value), step), range.min), range.max);
        }
        public double toShownSetpoint(double value)
        {
            return CPNearest(toShown(value), getStep());
        }

        private SOLNOTECRange valid(SOLNOTECRange range)
        {

            // Limits are rounded inward to the shown step. The 0.000001 nudge stops an exact
            // multiple that carries floating error from moving a whole step. Example: 16..30 C
            // shown in F is 60.8..86, so min becomes 61 and max stays 86.
            double min = Math.Ceiling(toShown(range.min) / getStep() - 0.000001) * getStep();
            double max = Math.Floor(toShown(range.max) / getStep() + 0.000001) * getStep();

            // max is raised to min, so a range narrower than one step never comes out inverted.
            return new SOLNOTECRange()
            {
                min = min,
                max = Math.Max(min, max),
                step = getStep(),
                value = toShownSetpoint(range.value)
            };
        }

        private static double CPNearest(double value, double step)
        {
            // Rounds to the nearest multiple of step, with halves going away from zero, then to
            // two decimals to trim floating noise: 21.3 with step 0.5 gives 42.6, then 43, then
            // 21.5.
            return Math.Round(Math.Round(value / step, MidpointRounding.AwayFromZero) * step, 2);
        }

        public override void sendModeCommand(string mode)
        {
            getConsole()?.Invoke($"{Name} Sending command to device: {mode}");
            Device.sendModeCommand(mode);
        }

        public override void sendFanCommand(string command)
        {
            getConsole()?.Invoke($"{Name} Sending command to device: {command}");
            Device.sendFanCommand(command);
        }
        public override void sendSwingCommand(string command)
        {
            getConsole()?.Invoke($"{Name} Sending command to device: {command}");
            Device.sendSwingCommand(command);
        }
        public override void sendSmartCommand(string command)
        {
            getConsole()?.Invoke($"{Name} Sending command to device: {command}");
            Device.sendSmartCommand(command);
        }

        public override void setHeatTemp(double temp)
        {
            getConsole()?.Invoke($"{Name} Converting device temperature: {temp}");
            // Conversion uses the device's own heat range, so the value is snapped and clamped in
            // device units before it is sent.
            Device.setHeatTemp(toDevice(temp, Device.heat));
        }
        public override void setCoolTemp(double temp)
        {
            getConsole()?.Invoke($"{Name} Converting device temperature: {temp}");
            Device.setCoolTemp(toDevice(temp, Device.cool));
        }
        public override void setAutoTemp(double temp)
        {
            getConsole()?.Invoke($"{Name} Converting device temperature: {temp}");
            Device.setAutoTemp(toDevice(temp, Device.auto));
        }
        public override void setSlabTemp(double temp)
        {
            getConsole()?.Invoke($"{Name} Converting device temperature: {temp}");
            Device.setSlabTemp(toDevice(temp, Device.slab));
        }
        public override void setSlabOn(bool on)
        {
            getConsole()?.Invoke($"{Name} Converting on/off: {on}");
            Device.setSlabOn(on);
        }
        public override void setFanSpeed(int speed)
        {
            getConsole()?.Invoke($"{Name} Converting fan speed: {speed}");
            Device.setFanSpeed(speed);
        }

        public override void sync()
        {
            getConsole()?.Invoke($"{Name} Sending command to device: sync.");
            Device.sync();
        }

        public void pushHeat()
        {
            getConsole()?.Invoke($"{Name} Converting device temperature before pushing {heat.value}");
            // Push methods only write the converted value into the device's range object and call
            // no command method on the device.
            Device.heat.value = toDevice(heat.value, Device.heat);
        }
        public void pushCool()
        {
            getConsole()?.Invoke($"{Name} Converting device temperature before pushing {cool.value}");
            Device.cool.value = toDevice(cool.value, Device.cool);
        }
        public void pushAuto()
        {
            getConsole()?.Invoke($"{Name} Converting device temperature before pushing {auto.value}");
            Device.auto.value = toDevice(auto.value, Device.auto);
        }

        public void pushMode()
        {
            getConsole()?.Invoke($"{Name} Pushing current mode to device {currentMode}");
            // The shown mode is copied straight across; modes are not translated.
            Device.currentMode = currentMode;
        }

    }

}
#endregion Additional Namespaces

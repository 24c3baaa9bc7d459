/*
 * Holds a copy of a fireplace device's fields that the host sees, and forwards commands to that
 * device. refresh copies every listed field from the wrapped device. It runs once in the
 * constructor, after each forwarded command, and from the platform's onUpdate when the device
 * reports a change. After each command, the copy shows the device's state as it stands right after
 * the call.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    // The fireplace as the host sees it: follows its device's state, hands commands to the device
    public class CPLLCSDKPairedFirePlace : SOLNOTECFirePlaceDevice
    {
        private readonly SOLNOTECFirePlaceDevice device;

        public CPLLCSDKPairedFirePlace(ICPLLCOwner owner, SOLNOTECFirePlaceDevice device, bool console)
        {
            this.device = device;
            // The console flag comes from the caller; when it is set, messages go to the wrapped
            // device's own handler.
            onConsole = console ? device.onConsole : null;

            refresh();
        }

        public string UxCategory => "Fireplace";

        public SOLNOTECFirePlaceDevice Device => device;

        public void refresh()
        {
            // On the constructor's call, Name has not been copied yet, so this message shows the
            // value Name had before copying.
            onConsole?.Invoke($"{Name} Refreshing paired from device {Device}");

            ID = Device.ID;
            Name = Device.Name;
            Manufacturer = Device.Manufacturer;
            Model = Device.Model;
            SerialNumber = Device.SerialNumber;
            FirmwareVersion = Device.FirmwareVersion;
            Address = Device.Address;
            isOn = Device.isOn;
            isAvailable = Device.isAvailable;
            isInitialized = Device.isInitialized;

            hasStop = Device.hasStop;
            hasSetFlame = Device.hasSetFlame;
            flame = Device.flame;
            fanSpeed = Device.fanSpeed;
            setpoint = Device.setpoint;
            isCelsius = Device.isCelsius;
            sleepTimerMax = Device.sleepTimerMax;
            errorNames = Device.errorNames;
            errors = Device.errors;

            hasFan = Device.hasFan;
            hasSetFan = Device.hasSetFan;
            hasPilot = Device.hasPilot;
            hasSleepTimer = Device.hasSleepTimer;
            hasThermostat = Device.hasThermostat;
            hasRoomTemp = Device.hasRoomTemp;

            fanIsOn = Device.fanIsOn;
            pilot = Device.pilot;
            thermostatOn = Device.thermostatOn;
            roomTemp = Device.roomTemp;
            sleepTimer = Device.sleepTimer;
        }

        /// <summary>
        /// The text printed for this fireplace is the wrapped device's text.
        /// </summary>
        public override string ToString()
        {
            return Device.ToString();
        }

        /// <summary>
        /// Each command calls the device first and then refresh. If the device throws, refresh is
        /// skipped and the copy keeps its earlier values until the next refresh.
        /// </summary>
        public override void setOpen() { Device.setOpen(); refresh(); }
        public override void setClose() { Device.setClose(); refresh(); }
        public override void setFlame(long value) { Device.setFlame(value); refresh(); }
        public override void setFanOn() { Device.setFanOn(); refresh(); }
        public override void setFanOff() { Device.setFanOff(); refresh(); }
        public override void setFanSpeed(long value) { Device.setFanSpeed(value); refresh(); }
        public override void setPilot(bool on) { Device.setPilot(on); refresh(); }
        public override void setThermostat(bool on) { Device.setThermostat(on); refresh(); }
        public override void setSetpoint(double temp) { Device.setSetpoint(temp); refresh(); }
        public override void setSleepTimer(long seconds) { Device.setSleepTimer(seconds); refresh(); }
        public override void pollingUpdate() { Device.pollingUpdate(); refresh(); }
    }
}

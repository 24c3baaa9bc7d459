using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    // The light as the host sees it: follows its device's state, hands commands to the device
    public class CPLLCSDKPairedLight : SOLNOTECLightDevice
    {
        private readonly SOLNOTECLightDevice device;

        public CPLLCSDKPairedLight(ICPLLCOwner owner, SOLNOTECLightDevice device, bool console, string extra)
        {
            this.device = device;
            onConsole = console ? device.onConsole : null;
            // With a null extra, the category is "Light".
            UxCategory = extra ?? "Light";

            refresh();
        }

        public string UxCategory { get; }

        public SOLNOTECLightDevice Device => device;

        public void refresh()
        {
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
            isDimmable = Device.isDimmable;
            I = Device.I;
        }

        public override void setOn() { Device.setOn(); refresh(); }
        public override void setOff() { Device.setOff(); refresh(); }

        public override void setI()
        {
            Device.I = I;
            Device.setI();
            refresh();
        }
    }
}

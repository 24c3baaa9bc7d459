/*
 * Defines the common device record: identity strings that start empty rather than null, on,
 * available and initialized flags, and per-device log and exception callbacks. SOLNOTECRange
 * carries numeric limits with a value. The open/close/stop subclass adds a stop flag and empty
 * virtual commands, and ICPLLCOwner exposes a read-only testing flag.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;

        public bool isOn { get; set; }
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }

    public class SOLNOTECRange
    {
        /// <summary>
        /// All four fields default to 0, and nothing keeps value within min and max or step above
        /// zero.
        /// </summary>
        public double min;
        public double max;
        public double step;
        public double value;
    }

    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
        public bool hasStop;

        public virtual void setOpen()
        {
        }

        public virtual void setClose()
        {
        }
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public string coverType = string.Empty;
    }

    public interface ICPLLCOwner
    {
        bool isTesting { get; }
    }
}

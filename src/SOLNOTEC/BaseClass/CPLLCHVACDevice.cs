/*
 * Holds a climate device's state as public fields: mode, fan, swing and smart-mode lists with the
 * current choice of each, setpoint ranges, humidity, slab and floor readings. Each setting has one
 * virtual command method, but every body is empty in this class, so calling one on a plain
 * instance changes no field and sends nothing. The has… flags say which of these fields mean
 * anything for a given device.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isCentigrade;
        public List<string> modes = new List<string>();
        public List<string> fanModes = new List<string>();
        public List<string> swingModes = new List<string>();
        public List<string> smartModes = new List<string>();

        public bool hasThermostat;
        public bool hasSync;
        public bool hasCurrentTemp;
        public bool hasHumidity;
        public bool useSingleSetPoint;
        public double humidity;
        public bool hasSlab;
        public bool hasSlabSwitch;
        public bool slabOn;
        public bool hasFloorTemp;
        public double floorTemp;
        public int fanSpeed;

        /// <summary>
        /// The current choices start empty rather than null, so they can be compared or shown
        /// before any mode is known.
        /// </summary>
        public string currentMode = string.Empty;
        public string currentFanMode = string.Empty;
        public string currentSwing = string.Empty;
        public string currentSmart = string.Empty;

        public double currentTemp;
        /// <summary>
        /// Each range is created up front, so its min, max, step and value read as 0 until
        /// something fills them.
        /// </summary>
        public SOLNOTECRange heat = new SOLNOTECRange();
        public SOLNOTECRange cool = new SOLNOTECRange();
        public SOLNOTECRange auto = new SOLNOTECRange();
        public SOLNOTECRange slab = new SOLNOTECRange();

        public virtual void sendModeCommand(string mode)
        {
        }

        public virtual void sendFanCommand(string command)
        {
        }

        public virtual void sendSwingCommand(string command)
        {
        }

        public virtual void sendSmartCommand(string command)
        {
        }

        public virtual void setHeatTemp(double temp)
        {
        }

        public virtual void setCoolTemp(double temp)
        {
        }

        public virtual void setAutoTemp(double temp)
        {
        }

        public virtual void setSlabTemp(double temp)
        {
        }

        public virtual void setSlabOn(bool on)
        {
        }

        public virtual void setFanSpeed(int speed)
        {
        }

        public virtual void sync()
        {
        }
    }
}

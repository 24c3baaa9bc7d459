/*
 * Extends the open/close/stop device with a fireplace's flame, fan, pilot, thermostat and
 * sleep-timer settings and readings. Flame, fan speed and setpoint each carry their own
 * SOLNOTECRange, and the has… flags mark which features a unit offers. Every set… method and
 * pollingUpdate is empty in this class, so none of them changes a field here.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECFirePlaceDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        public bool hasSetFlame;
        public SOLNOTECRange flame = new SOLNOTECRange();
        public SOLNOTECRange fanSpeed = new SOLNOTECRange();
        public SOLNOTECRange setpoint = new SOLNOTECRange();
        public bool isCelsius;
        public long sleepTimerMax;
        /// <summary>
        /// errorNames and errors are separate lists, and nothing here links an entry of one to the
        /// other.
        /// </summary>
        public List<string> errorNames = new List<string>();
        public List<string> errors = new List<string>();

        public bool hasFan;
        public bool hasSetFan;
        public bool hasPilot;
        public bool hasSleepTimer;
        public bool hasThermostat;
        public bool hasRoomTemp;

        public bool fanIsOn;
        public bool pilot;
        public bool thermostatOn;
        public double roomTemp;
        public long sleepTimer;

        public virtual void setFlame(long value)
        {
        }

        public virtual void setFanOn()
        {
        }

        public virtual void setFanOff()
        {
        }

        public virtual void setFanSpeed(long value)
        {
        }

        public virtual void setPilot(bool on)
        {
        }

        public virtual void setThermostat(bool on)
        {
        }

        public virtual void setSetpoint(double temp)
        {
        }

        public virtual void setSleepTimer(long seconds)
        {
        }

        public virtual void pollingUpdate()
        {
        }
    }
}

using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isDimmable;
        public double I;                                            // level on the host's scale, 0-100
        public SOLNOTECLevelScale IScale = new SOLNOTECLevelScale();

        public virtual void setOn()
        {
        }

        public virtual void setOff()
        {
        }

        public virtual void setI()
        {
        }
    }

    // Converts between the device's level range and the host's 0-100
    public class SOLNOTECLevelScale
    {
        public const double cMax = 100.0;

        public long deviceMin = 0;
        public long deviceMax = 100;

        public double fromDevice(long value)
        {
            if (deviceMax <= deviceMin) return 0;
            // Out-of-range input is clamped first; with a range of 1-255, an input of 128 gives
            // 127*100/254 = 50.
            return (Math.Max(deviceMin, Math.Min(deviceMax, value)) - deviceMin) * cMax / (deviceMax - deviceMin);
        }

        public long toDevice(double value)
        {
            double level = Math.Max(0, Math.Min(cMax, value));
            // The input is clamped to 0-100, then rounded half away from zero; with a range of
            // 1-255, 50 gives 1 + 127 = 128.
            return deviceMin + (long)Math.Round(level * (deviceMax - deviceMin) / cMax, MidpointRounding.AwayFromZero);
        }
    }
}

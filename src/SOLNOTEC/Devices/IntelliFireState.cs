/*
 * Holds one snapshot of a fireplace module's status in the module's raw units: setpoint in 1/100
 * °C, error codes as numbers and time remaining in seconds. Outside code can only read the
 * properties, which are filled through internal setters. IntelliFireFireplace.applyPayload builds
 * a new instance for each payload and swaps it in rather than editing the current one.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents the state of an IntelliFire fireplace with all its features and sensor readings.
    /// </summary>
    public class IntelliFireState
    {
        #region Private Data

        /// <summary>
        /// Flags and levels as decoded from the payload; applyPayload has already clamped height,
        /// fan speed and light to 0-4, 0-4 and 0-3.
        /// </summary>
        private bool mPower;
        private bool mPilot;
        private bool mHot;
        private int mHeight;
        private int mFanSpeed;
        private int mLight;
        private bool mThermostat;
        /// <summary>
        /// Raw 1/100 °C value, so 2150 means 21.5 °C; setpointCelsius does that division.
        /// </summary>
        private int mSetpoint;
        private int mTemperature;
        private bool mTimer;
        private int mTimeRemaining;
        private int mPrepurge;
        private int mBattery;
        /// <summary>
        /// Starts as an empty list, so a fresh state has no errors and isOfflineError is false.
        /// </summary>
        private List<int> mErrors = new List<int>();
        private bool mFeatureLight;
        private bool mFeatureFan;
        private bool mFeatureThermostat;
        private bool mPowerVent;
        /// <summary>
        /// The address the module reports about itself, kept apart from the fireplace's Address
        /// that the connection uses.
        /// </summary>
        private string mIpAddress = string.Empty;
        private int mConnectionQuality;
        private int mDowntime;
        private int mUptime;
        /// <summary>
        /// MinValue until applyPayload stamps it with the UTC time the payload was mapped.
        /// </summary>
        private DateTime mUpdated = DateTime.MinValue;
        /// <summary>
        /// Copies the fromModule argument that applyPayload was called with.
        /// </summary>
        private bool mFromModule;

        #endregion

        #region Public Properties

        public bool power
        {
            get { return mPower; }
        }

        internal void setPower(bool newValue)
        {
            mPower = newValue;
        }

        public bool pilot
        {
            get { return mPilot; }
        }

        internal void setPilot(bool newValue)
        {
            mPilot = newValue;
        }

        public bool hot
        {
            get { return mHot; }
        }

        internal void setHot(bool newValue)
        {
            mHot = newValue;
        }

        public int height
        {
            get { return mHeight; }
        }

        internal void setHeight(int newValue)
        {
            mHeight = newValue;
        }

        public int fanSpeed
        {
            get { return mFanSpeed; }
        }

        internal void setFanSpeed(int newValue)
        {
            mFanSpeed = newValue;
        }

        public int light
        {
            get { return mLight; }
        }

        internal void setLight(int newValue)
        {
            mLight = newValue;
        }

        public bool thermostat
        {
            get { return mThermostat; }
        }

        internal void setThermostat(bool newValue)
        {
            mThermostat = newValue;
        }

        /// <summary>
        /// In 1/100 °C; applyPayload treats 0 as no setpoint reported and keeps the exposed value.
        /// </summary>
        public int setpoint
        {
            get { return mSetpoint; }
        }

        internal void setSetpoint(int newValue)
        {
            mSetpoint = newValue;
        }

        public int temperature
        {
            get { return mTemperature; }
        }

        internal void setTemperature(int newValue)
        {
            mTemperature = newValue;
        }

        public bool timer
        {
            get { return mTimer; }
        }

        internal void setTimer(bool newValue)
        {
            mTimer = newValue;
        }

        /// <summary>
        /// Seconds; the fireplace exposes this only while timer is true and shows 0 otherwise.
        /// </summary>
        public int timeRemaining
        {
            get { return mTimeRemaining; }
        }

        internal void setTimeRemaining(int newValue)
        {
            mTimeRemaining = newValue;
        }

        public int prepurge
        {
            get { return mPrepurge; }
        }

        internal void setPrepurge(int newValue)
        {
            mPrepurge = newValue;
        }

        public int battery
        {
            get { return mBattery; }
        }

        internal void setBattery(int newValue)
        {
            mBattery = newValue;
        }

        /// <summary>
        /// Returns the live list, not a copy; applyPayload adds codes to it before the state is
        /// published.
        /// </summary>
        public List<int> errors
        {
            get { return mErrors; }
        }

        internal void setErrors(List<int> newValue)
        {
            mErrors = newValue;
        }

        public bool featureLight
        {
            get { return mFeatureLight; }
        }

        internal void setFeatureLight(bool newValue)
        {
            mFeatureLight = newValue;
        }

        public bool featureFan
        {
            get { return mFeatureFan; }
        }

        internal void setFeatureFan(bool newValue)
        {
            mFeatureFan = newValue;
        }

        public bool featureThermostat
        {
            get { return mFeatureThermostat; }
        }

        internal void setFeatureThermostat(bool newValue)
        {
            mFeatureThermostat = newValue;
        }

        public bool powerVent
        {
            get { return mPowerVent; }
        }

        internal void setPowerVent(bool newValue)
        {
            mPowerVent = newValue;
        }

        public string ipAddress
        {
            get { return mIpAddress; }
        }

        internal void setIpAddress(string newValue)
        {
            mIpAddress = newValue;
        }

        public int connectionQuality
        {
            get { return mConnectionQuality; }
        }

        internal void setConnectionQuality(int newValue)
        {
            mConnectionQuality = newValue;
        }

        public int downtime
        {
            get { return mDowntime; }
        }

        internal void setDowntime(int newValue)
        {
            mDowntime = newValue;
        }

        public int uptime
        {
            get { return mUptime; }
        }

        internal void setUptime(int newValue)
        {
            mUptime = newValue;
        }

        public DateTime updated
        {
            get { return mUpdated; }
        }

        internal void setUpdated(DateTime newValue)
        {
            mUpdated = newValue;
        }

        public bool fromModule
        {
            get { return mFromModule; }
        }

        internal void setFromModule(bool newValue)
        {
            mFromModule = newValue;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the current setpoint in Celsius.
        /// </summary>
        public double setpointCelsius => setpoint / 100.0;

        /// <summary>
        /// True when the module reports an offline error.
        /// </summary>
        public bool isOfflineError => errors.Contains(IntelliFireFireplace.cErrorOffline) || errors.Contains(IntelliFireFireplace.cErrorEcmOffline);

        /// <summary>
        /// Returns a string representation of this state.
        /// </summary>
        public override string ToString()
        {
            // The remaining time is shown in whole minutes by integer division, so 125 seconds
            // appears as 2, and error codes are joined with a looked-up separator.
            return string.Format(IntelliFireTexts.lookup(389859342),
                power,
                pilot,
                hot,
                height,
                fanSpeed,
                light,
                thermostat,
                setpoint,
                temperature,
                timer,
                timeRemaining / 60,
                string.Join(IntelliFireTexts.lookup(389859780), errors));
        }

        #endregion
    }
}

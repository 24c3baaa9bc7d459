/*
 * Exposes the fireplace's light as a dimmable child device whose module level 0..cMaxLight is
 * mapped through IScale to the base-class intensity I. Commands go to the parent's setLightLevel.
 * Only after it reports success is the local level set and the parent asked to publish the change.
 * Levels from incoming payloads reach setLevel directly from the parent.
 */
using SOLNOTEC.BaseClass;
using System;

namespace SOLNOTEC.Devices
{
    public class IntelliFireLight : SOLNOTECLightDevice
    {
        #region Private Data

        private IntelliFireFireplace parent;
        private int lastLevel = IntelliFireFireplace.cMaxLight; // Remembered non-zero brightness for on/off toggling

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Identity comes from the parent plus looked-up suffixes, and availability is copied once;
        /// later changes arrive through the parent's updateAvailability.
        /// </summary>
        internal IntelliFireLight(IntelliFireFireplace parent)
        {
            setParent(parent);

            ID = parent.ID + IntelliFireTexts.lookup(389859513);
            Name = parent.Name + IntelliFireTexts.lookup(389859498);
            Manufacturer = parent.Manufacturer;
            Model = parent.Model + IntelliFireTexts.lookup(389859498);
            SerialNumber = parent.SerialNumber;

            isDimmable = true;
            IScale.deviceMin = 0;
            IScale.deviceMax = IntelliFireFireplace.cMaxLight;

            isAvailable = parent.isAvailable;
            isInitialized = true;
        }

        #endregion

        #region Public Properties

        public IntelliFireFireplace Parent => parent;

        private void setParent(IntelliFireFireplace newValue)
        {
            parent = newValue;
        }


        public override string ToString()
        {
            return String.Format(IntelliFireTexts.lookup(389859479), isOn, I, isAvailable);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Called after this device's own commands and from the parent's applyPayload; a level of 0
        /// leaves lastLevel alone so setOn restores the previous brightness.
        /// </summary>
        internal void setLevel(int value)
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389859470), Name, value));

            if (value > 0) lastLevel = value;

            isOn = value > 0;
            I = IScale.fromDevice(value);
        }

        #endregion

        #region Class Commands

        public override void setOn()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389859408) + Name + IntelliFireTexts.lookup(389859400));

            if (!Parent.setLightLevel(lastLevel)) return;
            setLevel(lastLevel);
            Parent.notifyChanged(this);
        }

        public override void setOff()
        {
            onConsole?.Invoke(IntelliFireTexts.lookup(389859408) + Name + IntelliFireTexts.lookup(389859386));

            if (!Parent.setLightLevel(0)) return;
            setLevel(0);
            Parent.notifyChanged(this);
        }

        public override void setI()
        {
            onConsole?.Invoke(String.Format(IntelliFireTexts.lookup(389859365), Name, I));

            // A zero or negative intensity is handled as a switch-off.
            if (I <= 0)
            {
                setOff();
                return;
            }

            int target = (int)Math.Max(1L, IScale.toDevice(I));
            if (!Parent.setLightLevel(target)) return;

            setLevel(target);
            Parent.notifyChanged(this);
        }

        #endregion
    }
}

/*
 * Ties a list-buttons device to a UI button list that is created during construction. The
 * constructor stores the device, picks the console handler and then calls the virtual newList.
 * Because newList runs from the base constructor, an override runs before the subclass constructor
 * body.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    // A list-buttons device with its UI list, built through newList
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        protected readonly SOLNOTECListButtonsDevice device;
        protected readonly object objExtension;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.device = device;
            objExtension = this;
            // Console output stays on when the owner is null or is testing; a non-testing owner
            // turns it off.
            onConsole = owner?.isTesting ?? true ? device.onConsole : null;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{device.Name} CPLLCSDKDeviceButtonList newList {item} {number}");
            return new CPLLCSDKExtensionUIButtonList(objExtension, device.coverType, 100, item, number);
        }
    }
}

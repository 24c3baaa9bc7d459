/*
 * Replaces the button list built by the base device class with an interlock list, then exposes
 * that list's current item and its mode setter, both reached by casting the shared _list field,
 * with setMode logging before it forwards.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Example of extending list class functionality
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// Override to create extended instance
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{device.Name} CPLLCSDKDeviceListInterlock Evoke newList {item} {number}");
            // The list built here must be the interlock type, or Current and setMode find nothing
            // to act on.
            return new CPLLCSDKExtensionUIListInterlock(objExtension, device.coverType, 100, item, number);
        }

        /// <summary>
        /// Returns the current interlocked item
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        /// <summary>
        /// If _list is not an interlock list, the call is still logged but changes nothing.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke($"{device.Name} CPLLCSDKDeviceListInterlock setMode {mode}");
            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}

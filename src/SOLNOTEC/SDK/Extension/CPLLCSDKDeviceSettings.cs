/*
 * Configures a device's open, close and stop buttons: for each, an icon, a label and UI strings
 * for the button and its feedback, plus a moving-state string for open and close. hasOpen and
 * hasClose start true, and every string starts empty.
 */
namespace SOLNOTEC.SDK.Extension
{
    // Icons, texts and UI markup of a device's open/close/stop buttons
    public class CPLLCSDKDeviceSettings
    {
        public bool hasOpen = true;
        public bool hasClose = true;

        public string iconOpen = string.Empty;
        public string textOpen = string.Empty;
        public string uiOpen = string.Empty;
        public string uiOpenFeedback = string.Empty;
        public string uiOpening = string.Empty;

        public string iconClose = string.Empty;
        public string textClose = string.Empty;
        public string uiClose = string.Empty;
        public string uiCloseFeedback = string.Empty;
        public string uiClosing = string.Empty;

        public string iconStop = string.Empty;
        public string textStop = string.Empty;
        public string uiStop = string.Empty;
        public string uiStopFeedback = string.Empty;
    }
}

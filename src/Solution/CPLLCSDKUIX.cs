using System;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;

#region Additional Namespaces
namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCSDKUIX
    {
        public const string cEOL = "\r\n";

        public static string uiRemoveSpaces(string input)
        {
            return input.Replace("", string.Empty);
        }

        public static string uiSingular(string input)
        {
            return input.TrimEnd(new char[] { 's' });
        }

        public static string bind(string property)
        {
            return "" + property + "";
        }

        public static string translate(string key)
        {
            return "" + key;
        }

        public static string fixedName(string name)
        {
            return "" + name;
        }

        public static string fixedBool(bool value)
        {
            return value ? "" : "";
        }

        public static string variable(string name)
        {
            return "" + name;
        }

        public static string command(string name)
        {
            return "" + name;
        }

        public static string navigate(string target)
        {
            if (string.IsNullOrEmpty(target))
            {
                return target;
            }

            if (target == "" || target.StartsWith("") || target.StartsWith(""))
            {
                return target;
            }

            return "" + target;
        }

        public static string uiHeader(bool home = false, bool room = true)
        {
            string homeText = fixedBool(home);
            string roomText = fixedBool(room);

            return ""
                + string.Format("", "", "")
                + string.Format("", "", "")
                + string.Format("", "", "")
                + string.Format("", "", homeText, roomText, "")
                + string.Format("", "", "");
        }

        public static string uiHeader(bool home = false, bool room = true, bool click = false, bool tile = false, bool pin = false)
        {
            if (home | pin)
            {
                click = false;
                tile = false;
            }

            if (!click & tile)
            {
                tile = false;
            }

            string homeText = fixedBool(home);
            string roomText = fixedBool(room);
            string tileText = !tile ? "" : string.Empty;

            if (!tile && !click)
            {
                tileText = "";
            }

            string clickText = !click ? string.Empty : "";

            return ""
                + string.Format("", "", "")
                + string.Format("", "", "")
                + string.Format("", "", tileText, clickText, "")
                + string.Format("", "", homeText, roomText, "")
                + string.Format("", "", "");
        }

        public static string uiTile(bool home, bool room, string icon, string status = null, string action = null, string navigation = null, string secondaryIcon = null, string altIconText = null, int indent = 3)
        {
            return uiBeginOfLine("", indent)
                + uiAttribute("", icon)
                + uiAttribute("", altIconText)
                + uiAttribute("", status)
                + uiAttribute("", string.IsNullOrEmpty(action) ? null : command(action))
                + uiAttribute("", navigate(navigation))
                + uiAttribute("", secondaryIcon)
                + uiAttribute("", fixedBool(home))
                + uiAttribute("", fixedBool(room))
                + uiEndofLine(true);
        }

        public static string uiPageBegin(string page, bool isDefault = false)
        {
            string defaultText = fixedBool(isDefault);

            return string.Format("", "", page, defaultText, "")
                + string.Format("", "", "");
        }

        public static string uiPageSubTitle(string page)
        {
            return page + "";
        }

        public static string uiPageBegin(string page, string title, string inputParameters = null)
        {
            return string.Format("", "", page)
                + "" + title
                + "" + uiPageSubTitle(page)
                + ""
                + (string.IsNullOrEmpty(inputParameters) ? string.Empty : "" + inputParameters + "")
                + ""
                + string.Format("", "", "");
        }

        public static string uiPageEnd()
        {
            return string.Format("", "", "")
                + string.Format("", "", "");
        }

        public static string uiAlertsBegin(int indent = 3)
        {
            return new string(' ', indent) + "";
        }

        public static string uiAlertsEnd(int indent = 3)
        {
            return new string(' ', indent) + "";
        }

        public static string uiFooter(string alerts = "")
        {
            return string.Format("", "", "")
                + (string.IsNullOrEmpty(alerts) ? string.Format("", "", "") : uiAlertsBegin(3) + alerts + uiAlertsEnd(3))
                + "";
        }

        public static string uiControlGroupBegin(int indent = 12)
        {
            return new string(' ', indent) + "";
        }

        public static string uiControlGroupBegin(string visible, int indent = 12)
        {
            return new string(' ', indent) + "" + uiVisible(visible) + "";
        }

        public static string uiButtonGroupBegin(int indent = 15)
        {
            return new string(' ', indent) + "";
        }

        public static string uiButtonGroupBegin(string visible, int indent = 15)
        {
            return new string(' ', indent) + "" + uiVisible(visible) + "";
        }

        public static string uiButtonGroupEnd(int indent = 15)
        {
            return new string(' ', indent) + "";
        }

        public static string uiControlGroupEnd(int indent = 12)
        {
            return new string(' ', indent) + "";
        }

        public static string uiBeginOfLine(string element, int indent)
        {
            return string.Format("", new string(' ', indent), element);
        }

        public static string uiBeginOfLine(int indent)
        {
            return new string(' ', indent);
        }

        public static string uiNewLine(int indent)
        {
            return "" + new string(' ', indent);
        }

        public static string uiEndofLine(bool close = true)
        {
            return (close ? "" : string.Empty) + "";
        }

        public static string uiEndElement(string element, int indent)
        {
            return new string(' ', indent) + "" + element + "";
        }

        public static string uiAttribute(string name, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return name + "" + value + "";
        }

        public static string uiBound(string name, string property)
        {
            return uiAttribute(name, bind(property));
        }

        public static string uiCommand(string name, string command)
        {
            return uiAttribute(name, CPLLCSDKUIX.command(command));
        }

        public static string uiFixedBool(string name, bool value)
        {
            return uiAttribute(name, fixedBool(value));
        }

        public static string uiId(string id)
        {
            return "" + id + "";
        }

        public static string uiIcon(string property) { return uiBound("", property); }
        public static string uiStatus(string property) { return uiBound("", property); }
        public static string uiStatusIcon(string property) { return uiBound("", property); }
        public static string uiLabel(string property) { return uiBound("", property); }
        public static string uiSecondaryLabel(string property) { return uiBound("", property); }
        public static string uiValue(string property) { return uiBound("", property); }
        public static string uiToggleValue(string property) { return uiBound("", property); }
        public static string uiSliderValue(string property) { return uiBound("", property); }
        public static string uiTitle(string property) { return uiBound("", property); }
        public static string uiLine1Label(string property) { return uiBound("", property); }
        public static string uiLine2Label(string property) { return uiBound("", property); }
        public static string uiLine3Label(string property) { return uiBound("", property); }
        public static string uiButtonLabel(string property) { return uiBound("", property); }
        public static string uiVisible(string property) { return uiBound("", property); }
        public static string uiEnabled(string property) { return uiBound("", property); }
        public static string uiFormat(string property) { return uiBound("", property); }
        public static string uiRadialValue(string property) { return uiBound("", property); }
        public static string uiGaugeFillColor(string property) { return uiBound("", property); }
        public static string uiErrorText(string property) { return uiBound("", property); }
        public static string uiSource(string property) { return uiBound("", property); }
        public static string uiMessageLabel(string property) { return uiBound("", property); }
        public static string uiProceedButtonLabel(string property) { return uiBound("", property); }
        public static string uiCancelButtonLabel(string property) { return uiBound("", property); }

        public static string uiItemLabel(string subProperty)
        {
            return uiAttribute("", "" + subProperty + "");
        }

        public static string uiAction(string command) { return uiCommand("", command); }
        public static string uiButtonAction(string command) { return uiCommand("", command); }
        public static string uiProceedAction(string command) { return uiCommand("", command); }
        public static string uiButtonPressAction(string command) { return uiCommand("", command); }

        public static string uiDNAVAction(string name, string command)
        {
            return uiCommand(name, command);
        }

        public static string uiNavigation(string target)
        {
            return uiAttribute("", navigate(target));
        }

        public static string uiActionParameters(string parameters) { return uiAttribute("", parameters); }
        public static string uiNavigationParameters(string parameters) { return uiAttribute("", parameters); }
        public static string uiInputParameters(string parameters) { return uiAttribute("", parameters); }

        public static string cleanIt(string input)
        {
            return input.Replace("", string.Empty);
        }

        public static CPLLCSDKUIXButton openButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton()
            {
                icon = settings.iconOpen,
                text = settings.textOpen,
                uiText = cleanIt(settings.uiOpen),
                uiFeedback = cleanIt(settings.uiOpenFeedback),
                uiMoving = cleanIt(settings.uiClosing),
                active = settings.hasOpen
            };
        }

        public static CPLLCSDKUIXButton closeButton(CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton()
            {
                icon = settings.iconClose,
                text = settings.textClose,
                uiText = cleanIt(settings.uiClose),
                uiFeedback = cleanIt(settings.uiCloseFeedback),
                uiMoving = cleanIt(settings.uiOpening),
                active = settings.hasClose
            };
        }

        public static CPLLCSDKUIXButton stopButton(SOLNOTECBaseDeviceOpenCloseStop device, CPLLCSDKDeviceSettings settings)
        {
            return new CPLLCSDKUIXButton()
            {
                icon = settings.iconStop,
                text = settings.textStop,
                uiText = cleanIt(settings.uiStop),
                uiFeedback = cleanIt(settings.uiStopFeedback),
                uiMoving = cleanIt(settings.uiStop),
                active = device.hasStop
            };
        }
    }

    public class CPLLCSDKUIXButton
    {
        private int _index = 0;
        private string _id = string.Empty;
        private string _icon = string.Empty;
        private string _text = string.Empty;
        private string _uiText = string.Empty;
        private string _uiFeedback = string.Empty;
        private string _uiMoving = string.Empty;
        private bool _active = false;
        private bool _hasAction = true;
        private string _actionParameters = string.Empty;
        private bool _hasNavigation = false;
        private string _navigation = string.Empty;
        private string _navigationParameters = string.Empty;
        private bool _noAttributes = false;
        private bool _hasStatusIcon = false;

        public CPLLCSDKUIXButton()
        {
        }
        #region Properties

        public int index { get { return _index; } set { _index = value; } }
        public string id { get { return _id; } set { _id = value; } }
        public string icon { get { return _icon; } set { _icon = value; } }
        public string text { get { return _text; } set { _text = value; } }
        public string uiText { get { return _uiText; } set { _uiText = value; } }
        public string uiFeedback { get { return _uiFeedback; } set { _uiFeedback = value; } }
        public string uiMoving { get { return _uiMoving; } set { _uiMoving = value; } }
        public bool active { get { return _active; } set { _active = value; } }
        public bool hasAction { get { return _hasAction; } set { _hasAction = value; } }
        public string actionParameters { get { return _actionParameters; } set { _actionParameters = value; } }
        public bool hasNavigation { get { return _hasNavigation; } set { _hasNavigation = value; } }
        public string navigation { get { return _navigation; } set { _navigation = value; } }
        public string navigationParameters { get { return _navigationParameters; } set { _navigationParameters = value; } }
        public bool noAttributes { get { return _noAttributes; } set { _noAttributes = value; } }
        public bool hasStatusIcon { get { return _hasStatusIcon; } set { _hasStatusIcon = value; } }
        #endregion //Properties

        public override string ToString()
        {
            return $"{{Index:{index},Id:{id},Icon:{icon},Text:{text},Active:{active},Navigation:{navigation},Action:{hasAction}}}";
        }
    }
}
#endregion Additional Namespaces

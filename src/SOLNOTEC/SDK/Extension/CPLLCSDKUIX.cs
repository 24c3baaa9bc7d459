/*
 * Builds the text of an XML UI definition by string concatenation. The pieces are a header with
 * settings and visibility, pages holding controls, group and button wrappers, tiles, alerts, and a
 * footer that closes the document. Output has to be joined in order: uiHeader, then uiPageBegin,
 * controls and uiPageEnd for each page, then uiFooter, because no helper checks nesting. Attribute
 * helpers return a name that carries its own leading space plus a quoted value, and they drop the
 * attribute entirely when the value is null or empty, so optional attributes can be chained.
 * CPLLCSDKUIXButton holds per-button data filled from device settings.
 */
using System;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;

#region Additional Namespaces
namespace SOLNOTEC.SDK.Extension
{
    public static class CPLLCSDKUIX
    {
        /// <summary>
        /// The same carriage return and line feed sequence that every builder here writes
        /// literally.
        /// </summary>
        public const string cEOL = "\r\n";

        public static string uiRemoveSpaces(string input)
        {
            // Removes only ASCII spaces; tabs and other whitespace stay.
            return input.Replace(" ", string.Empty);
        }

        public static string uiSingular(string input)
        {
            // Drops a single trailing lowercase s: Fans gives Fan, Fan is returned unchanged, and
            // empty input is returned as is.
            return input.EndsWith('s') ? input.Substring(0, input.Length - 1) : input;
        }

        public static string bind(string property)
        {
            // Wraps a property path in binding markup, so heat.value gives {Binding heat.value}.
            return "{Binding " + property + "}";
        }

        public static string translate(string key)
        {
            // The leading sign tells the UI how to read a value: @ marks a translation key, = a
            // fixed name and $ a variable.
            return "@" + key;
        }

        public static string fixedName(string name)
        {
            return "=" + name;
        }

        public static string fixedBool(bool value)
        {
            // Writes lowercase words, unlike bool.ToString, which gives True and False.
            return value ? "true" : "false";
        }

        public static string variable(string name)
        {
            return "$" + name;
        }

        public static string command(string name)
        {
            // Command values carry a Command: prefix; uiTile and uiCommand use it to form action
            // attributes.
            return "Command:" + name;
        }

        public static string navigate(string target)
        {
            // Null or empty passes through, so uiAttribute then leaves out the Navigation
            // attribute.
            if (string.IsNullOrEmpty(target))
            {
                return target;
            }

            // Back, a target already starting with #, and a binding starting with { are kept as
            // they are; anything else gets a # prefix, so Settings becomes #Settings.
            if (target == "Back" || target.StartsWith("#") || target.StartsWith("{"))
            {
                return target;
            }

            return "#" + target;
        }

        /// <summary>
        /// Short header: an empty TileOptions element plus the given visibility, leaving the Pages
        /// element open for the pages that follow.
        /// </summary>
        public static string uiHeader(bool home = false, bool room = true)
        {
            string homeText = fixedBool(home);
            string roomText = fixedBool(room);

            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n"
                + string.Format("<{0}>{1}", "UiDefinition", "\r\n")
                + string.Format("{0}<{1}>\r\n", "   ", "Settings")
                + string.Format("{0}<{1}/>\r\n", "      ", "TileOptions")
                + string.Format("{0}<Visibility ShowInHome=\"{1}\" ShowInRoom=\"{2}\"{3}", "      ", homeText, roomText, "/>\r\n")
                + string.Format("{0}</Settings>\r\n{0}<{1}>\r\n", "   ", "Pages");
        }

        public static string uiHeader(bool home = false, bool room = true, bool click = false, bool tile = false, bool pin = false)
        {
            // Home or pinned placement turns click and tile off, and tile navigation is only kept
            // when the tile is clickable.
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
            // Resulting TileOptions attributes: click with tile gives Clickable="true"; click
            // alone gives TileNavigation="false" Clickable="true"; neither gives
            // TileNavigation="false" Clickable="false".
            string tileText = !tile ? " TileNavigation=\"false\"" : string.Empty;

            if (!tile && !click)
            {
                tileText = " TileNavigation=\"false\" Clickable=\"false\"";
            }

            string clickText = !click ? string.Empty : " Clickable=\"true\"";

            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n"
                + string.Format("<{0}>{1}", "UiDefinition", "\r\n")
                + string.Format("{0}<{1}>\r\n", "   ", "Settings")
                + string.Format("{0}<TileOptions{1}{2}{3}", "      ", tileText, clickText, "/>\r\n")
                + string.Format("{0}<Visibility ShowInHome=\"{1}\" ShowInRoom=\"{2}\"{3}", "      ", homeText, roomText, "/>\r\n")
                + string.Format("{0}</Settings>\r\n{0}<{1}>\r\n", "   ", "Pages");
        }

        /// <summary>
        /// Writes one self-closing Tile element. Empty optional attributes disappear, Action is
        /// tagged as a command, Navigation goes through navigate, and both visibility flags are
        /// always written.
        /// </summary>
        public static string uiTile(bool home, bool room, string icon, string status = null, string action = null, string navigation = null, string secondaryIcon = null, string altIconText = null, int indent = 3)
        {
            return uiBeginOfLine("Tile", indent)
                + uiAttribute(" Icon", icon)
                + uiAttribute(" AltIconText", altIconText)
                + uiAttribute(" Status", status)
                + uiAttribute(" Action", string.IsNullOrEmpty(action) ? null : command(action))
                + uiAttribute(" Navigation", navigate(navigation))
                + uiAttribute(" SecondaryIcon", secondaryIcon)
                + uiAttribute(" ShowInHome", fixedBool(home))
                + uiAttribute(" ShowInRoom", fixedBool(room))
                + uiEndofLine(true);
        }

        public static string uiPageBegin(string page, bool isDefault = false)
        {
            string defaultText = fixedBool(isDefault);

            // Opens a Page and its Controls child at fixed indents of 6 and 9 spaces; uiPageEnd
            // closes both.
            return string.Format("{0}<Page Id=\"{1}\" IsDefault=\"{2}\"{3}", "      ", page, defaultText, ">\r\n")
                + string.Format("{0}<{1}>\r\n", "         ", "Controls");
        }

        public static string uiPageSubTitle(string page)
        {
            // The subtitle is a key derived from the page id, so Main gives MainSubTitle.
            return page + "SubTitle";
        }

        public static string uiPageBegin(string page, string title, string inputParameters = null)
        {
            // Title is written as given, not bound, and InputParameters only appears when it is
            // non-empty.
            return string.Format("{0}<Page Id=\"{1}\"", "      ", page)
                + " Title=\"" + title
                + "\" SubTitle=\"" + uiPageSubTitle(page)
                + "\""
                + (string.IsNullOrEmpty(inputParameters) ? string.Empty : " InputParameters=\"" + inputParameters + "\"")
                + ">\r\n"
                + string.Format("{0}<{1}>\r\n", "         ", "Controls");
        }

        public static string uiPageEnd()
        {
            // Closes Controls and then Page, so it pairs with either uiPageBegin overload.
            return string.Format("{0}</{1}>\r\n", "         ", "Controls")
                + string.Format("{0}</{1}>\r\n", "      ", "Page");
        }

        public static string uiAlertsBegin(int indent = 3)
        {
            return new string(' ', indent) + "<Alerts>\r\n";
        }

        public static string uiAlertsEnd(int indent = 3)
        {
            return new string(' ', indent) + "</Alerts>\r\n";
        }

        public static string uiFooter(string alerts = "")
        {
            // Closes Pages, then writes an empty Alerts element when there are no alerts or wraps
            // the given alert markup, then closes the root element opened by uiHeader.
            return string.Format("{0}</{1}>\r\n", "   ", "Pages")
                + (string.IsNullOrEmpty(alerts) ? string.Format("{0}<{1}/>\r\n", "   ", "Alerts") : uiAlertsBegin(3) + alerts + uiAlertsEnd(3))
                + "</UiDefinition>\r\n";
        }

        public static string uiControlGroupBegin(int indent = 12)
        {
            // Default indents of 12 for control groups and 15 for button groups place them under
            // Controls, which sits at 9.
            return new string(' ', indent) + "<ControlGroup>\r\n";
        }

        public static string uiControlGroupBegin(string visible, int indent = 12)
        {
            // Visibility is bound to the named property, so showFan gives Visible="{Binding
            // showFan}".
            return new string(' ', indent) + "<ControlGroup" + uiVisible(visible) + ">\r\n";
        }

        public static string uiButtonGroupBegin(int indent = 15)
        {
            return new string(' ', indent) + "<ButtonGroup>\r\n";
        }

        public static string uiButtonGroupBegin(string visible, int indent = 15)
        {
            return new string(' ', indent) + "<ButtonGroup" + uiVisible(visible) + ">\r\n";
        }

        public static string uiButtonGroupEnd(int indent = 15)
        {
            return new string(' ', indent) + "</ButtonGroup>\r\n";
        }

        public static string uiControlGroupEnd(int indent = 12)
        {
            return new string(' ', indent) + "</ControlGroup>\r\n";
        }

        public static string uiBeginOfLine(string element, int indent)
        {
            // Opens an element without closing its tag so attributes can be appended; finish it
            // with uiEndofLine.
            return string.Format("{0}<{1}", new string(' ', indent), element);
        }

        public static string uiBeginOfLine(int indent)
        {
            return new string(' ', indent);
        }

        public static string uiNewLine(int indent)
        {
            // A line break followed by indentation, for continuing attributes on a new line.
            return "\r\n" + new string(' ', indent);
        }

        public static string uiEndofLine(bool close = true)
        {
            // close true gives /> for a self-closing element; false gives > for an element with
            // children, which uiEndElement later closes.
            return (close ? "/" : string.Empty) + ">\r\n";
        }

        public static string uiEndElement(string element, int indent)
        {
            return new string(' ', indent) + "</" + element + ">\r\n";
        }

        public static string uiAttribute(string name, string value)
        {
            // A null or empty value drops the whole attribute, name included, so unused optional
            // attributes add nothing to the output.
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // The name carries its own leading space: " Icon" with fan gives  Icon="fan".
            return name + "=\"" + value + "\"";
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
            // Unlike uiAttribute, this writes the Id even when it is empty.
            return " Id=\"" + id + "\"";
        }

        /// <summary>
        /// Each shorthand below binds a fixed attribute name to a view-model property through
        /// uiBound.
        /// </summary>
        public static string uiIcon(string property) { return uiBound(" Icon", property); }
        public static string uiStatus(string property) { return uiBound(" Status", property); }
        public static string uiStatusIcon(string property) { return uiBound(" StatusIcon", property); }
        public static string uiLabel(string property) { return uiBound(" Label", property); }
        public static string uiSecondaryLabel(string property) { return uiBound(" SecondaryLabel", property); }
        public static string uiValue(string property) { return uiBound(" Value", property); }
        public static string uiToggleValue(string property) { return uiBound(" ToggleValue", property); }
        public static string uiSliderValue(string property) { return uiBound(" SliderValue", property); }
        public static string uiTitle(string property) { return uiBound(" Title", property); }
        public static string uiLine1Label(string property) { return uiBound(" Line1Label", property); }
        public static string uiLine2Label(string property) { return uiBound(" Line2Label", property); }
        public static string uiLine3Label(string property) { return uiBound(" Line3Label", property); }
        public static string uiButtonLabel(string property) { return uiBound(" ButtonLabel", property); }
        public static string uiVisible(string property) { return uiBound(" Visible", property); }
        public static string uiEnabled(string property) { return uiBound(" Enabled", property); }
        public static string uiFormat(string property) { return uiBound(" Format", property); }
        public static string uiRadialValue(string property) { return uiBound(" RadialValue", property); }
        public static string uiGaugeFillColor(string property) { return uiBound(" GaugeFillColor", property); }
        public static string uiErrorText(string property) { return uiBound(" ErrorText", property); }
        public static string uiSource(string property) { return uiBound(" Source", property); }
        public static string uiMessageLabel(string property) { return uiBound(" MessageLabel", property); }
        public static string uiProceedButtonLabel(string property) { return uiBound(" ProceedButtonLabel", property); }
        public static string uiCancelButtonLabel(string property) { return uiBound(" CancelButtonLabel", property); }

        public static string uiItemLabel(string subProperty)
        {
            // Binds to a member of the current list item, so name gives ItemLabel="{Binding
            // Item.name}".
            return uiAttribute(" ItemLabel", "{Binding Item." + subProperty + "}");
        }

        /// <summary>
        /// Action shorthands tag the value with the Command: prefix through uiCommand.
        /// </summary>
        public static string uiAction(string command) { return uiCommand(" Action", command); }
        public static string uiButtonAction(string command) { return uiCommand(" ButtonAction", command); }
        public static string uiProceedAction(string command) { return uiCommand(" ProceedAction", command); }
        public static string uiButtonPressAction(string command) { return uiCommand(" ButtonPressAction", command); }

        public static string uiDNAVAction(string name, string command)
        {
            // Lets the caller choose the attribute name for a command value.
            return uiCommand(name, command);
        }

        public static string uiNavigation(string target)
        {
            return uiAttribute(" Navigation", navigate(target));
        }

        public static string uiActionParameters(string parameters) { return uiAttribute(" ActionParameters", parameters); }
        public static string uiNavigationParameters(string parameters) { return uiAttribute(" NavigationParameters", parameters); }
        public static string uiInputParameters(string parameters) { return uiAttribute(" InputParameters", parameters); }

        public static string cleanIt(string input)
        {
            // Strips carriage return and line feed pairs so multi-line settings text fits in one
            // attribute; lone line feeds or carriage returns remain.
            return input.Replace("\r\n", string.Empty);
        }

        public static CPLLCSDKUIXButton openButton(CPLLCSDKDeviceSettings settings)
        {
            // The open button takes the closing markup as its moving text; closeButton mirrors
            // this with the opening markup.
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
            // Stop uses the same markup when idle and when moving, and its active flag comes from
            // the device, not from the settings.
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

    /// <summary>
    /// Plain data holder for one button. Defaults are empty strings and false, except hasAction,
    /// which starts true.
    /// </summary>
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
            // Doubled braces print literal braces, so a new button gives
            // {Index:0,Id:,Icon:,Text:,Active:False,Navigation:,Action:True}.
            return $"{{Index:{index},Id:{id},Icon:{icon},Text:{text},Active:{active},Navigation:{navigation},Action:{hasAction}}}";
        }
    }
}
#endregion Additional Namespaces

/*
 * Unit tests for SDK helpers, run with null where a parent is taken. They cover Celsius and
 * Fahrenheit scaling for an HVAC device, a list with one current item, and the string builders for
 * UI XML. The XML output is parsed with XDocument and checked attribute by attribute.
 */
using System.Linq;
using System.Xml.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace IntelliFire.Tests
{
    public class SdkTests
    {
        /// <summary>
        /// Records what the scaled wrapper passes down; it stays NaN until setHeatTemp is called.
        /// </summary>
        class Hvac : CPLLCHVACDevice { public double sent = double.NaN; public override void setHeatTemp(double temp) { sent = temp; } }

        [Fact] // a Celsius device shows in Fahrenheit; setHeatTemp sends Celsius on its default 0.5 step
        public void HvacScaled_ShowsFahrenheit_SendsCelsius()
        {
            // Shown values: 25 °C gives 77 °F, and 20 gives 68. The range 4.5 to 30.5 converts to
            // 40.1 to 86.9 and is expected as 41 to 86, both ends pulled inward to whole degrees.
            // Sending 71 °F is 21.67 °C, which lands on 21.5 at the 0.5 step.
            var device = new Hvac { isCentigrade = true, currentTemp = 21, heat = new SOLNOTECRange { min = 4.5, max = 30.5, value = 20 } };
            var scaled = new CPLLCSDKHVACScaled(null, device, false);
            device.currentTemp = 25;
            scaled.refresh();
            Assert.Equal(77, scaled.currentTemp);
            Assert.Equal((41.0, 86.0, 68.0), (scaled.heat.min, scaled.heat.max, scaled.heat.value));
            scaled.setHeatTemp(71);
            Assert.Equal(21.5, device.sent);
        }

        [Fact] // a Fahrenheit device shown in Celsius gets Fahrenheit on its range's step, clamped to the range
        public void HvacScaled_FahrenheitDevice_StepAndClamp()
        {
            // The device works in Fahrenheit with a step of 2, and 68 shows as 20. Sending 21.7 °C
            // is 71.06 °F and goes to 72; 40 °C is 104 °F and is clamped to 90; 0 °C is 32 °F and
            // is clamped to 50.
            var device = new Hvac { heat = new SOLNOTECRange { min = 50, max = 90, step = 2, value = 68 } };
            var scaled = new CPLLCSDKHVACScaled(null, device, true);
            Assert.Equal(20, scaled.heat.value);
            var sent = new[] { 21.7, 40, 0 }.Select(t => { scaled.setHeatTemp(t); return device.sent; }).ToArray();
            Assert.Equal(new double[] { 72, 90, 50 }, sent);
        }

        [Fact] // setMode makes one item current, a later setMode moves it, an unknown mode changes nothing
        public void ListInterlock_OneCurrentItem()
        {
            // Built with prefix Preset and count 3; Preset9 lies outside those items, so Current
            // keeps Preset3.
            var list = new CPLLCSDKDeviceListInterlock(null, new SOLNOTECListButtonsDevice(), "Preset", 3);
            list.setMode("Preset2");
            Assert.Equal("Preset2", list.Current);
            list.setMode("Preset3");
            Assert.Equal("Preset3", list.Current);
            list.setMode("Preset9");
            Assert.Equal("Preset3", list.Current);
        }

        [Fact] // a page from the builders parses as XML and holds the icon, status, commands and navigation given
        public void Uix_PageParsesWithItsAttributes()
        {
            string xml = CPLLCSDKUIX.uiHeader(false, true, true, false, false)
                + CPLLCSDKUIX.uiPageBegin("Main", true)
                + CPLLCSDKUIX.uiTile(true, true, "icFire", CPLLCSDKUIX.bind("Status"), "Toggle", "Settings")
                + CPLLCSDKUIX.uiControlGroupBegin("IsOn") + CPLLCSDKUIX.uiButtonGroupBegin()
                + CPLLCSDKUIX.uiBeginOfLine("Button", 18) + CPLLCSDKUIX.uiAction("Open") + CPLLCSDKUIX.uiNavigation("Back") + CPLLCSDKUIX.uiEndofLine()
                + CPLLCSDKUIX.uiButtonGroupEnd() + CPLLCSDKUIX.uiControlGroupEnd()
                + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter();
            var doc = XDocument.Parse(xml);
            // Single() fails the test if the builders emit more than one Tile, and likewise for
            // Button below.
            var tile = doc.Descendants("Tile").Single();
            var names = new[] { "Icon", "Status", "Action", "Navigation", "ShowInHome", "SecondaryIcon" };
            // A tile command gets the Command: prefix and tile navigation a leading #, while the
            // button's navigation stays Back as given; SecondaryIcon must be absent.
            Assert.Equal(new[] { "icFire", "{Binding Status}", "Command:Toggle", "#Settings", "true", null }, names.Select(a => (string)tile.Attribute(a)));
            var button = doc.Descendants("Button").Single();
            Assert.Equal(("Command:Open", "Back"), ((string)button.Attribute("Action"), (string)button.Attribute("Navigation")));
            // The button sits in the button group inside the control group, and the control
            // group's IsOn argument becomes its Visible binding.
            Assert.Equal("{Binding IsOn}", (string)button.Parent.Parent.Attribute("Visible"));
            Assert.Equal("Main", (string)doc.Element("UiDefinition").Element("Pages").Element("Page").Attribute("Id"));
        }

        [Fact] // uiHeader: home turns click and tile navigation off, tile navigation needs click
        public void Uix_HeaderTileOptions()
        {
            // Builds a minimal header plus footer and lists the TileOptions attributes in document
            // order, so the expected strings also fix that order.
            string options(bool home, bool click, bool tile) => string.Join(" ", XDocument.Parse(CPLLCSDKUIX.uiHeader(home, true, click, tile, false) + CPLLCSDKUIX.uiFooter())
                .Descendants("TileOptions").Single().Attributes().Select(a => a.Name + "=" + a.Value));
            Assert.Equal("TileNavigation=false Clickable=false", options(true, true, true));
            Assert.Equal("TileNavigation=false Clickable=false", options(false, false, true));
            Assert.Equal("Clickable=true", options(false, true, true));
        }

        [Fact] // open/close/stop buttons take their settings without line ends; stop's active follows the device
        public void Uix_ButtonsFromSettings()
        {
            // The \r\n line ends in the ui texts are expected stripped. hasOpen false makes open
            // inactive, close is active with no flag set, and stop's active comes from the
            // device's hasStop.
            var s = new CPLLCSDKDeviceSettings { hasOpen = false, iconOpen = "icOpen", textOpen = "Open", uiOpen = "<a/>\r\n<b/>\r\n", iconClose = "icClose", uiClose = "<c/>\r\n", iconStop = "icStop", uiStopFeedback = "<d/>\r\n" };
            var open = CPLLCSDKUIX.openButton(s);
            var close = CPLLCSDKUIX.closeButton(s);
            var stop = CPLLCSDKUIX.stopButton(new SOLNOTECBaseDeviceOpenCloseStop { hasStop = true }, s);
            Assert.Equal(("icOpen", "Open", "<a/><b/>", false), (open.icon, open.text, open.uiText, open.active));
            Assert.Equal(("icClose", "<c/>", true), (close.icon, close.uiText, close.active));
            Assert.Equal(("icStop", "<d/>", true), (stop.icon, stop.uiFeedback, stop.active));
            Assert.Equal("ab", CPLLCSDKUIX.uiRemoveSpaces("a b"));
        }
    }
}

// Does Crestron Home's part with the driver: creates the real Platform through the host stand-in,
// applies "Connect To Fireplace", shows the paired devices and hands typed commands to them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.IntelliFire.Platform;

public static class Program
{
    /// <summary>
    /// The text last printed for each device, keyed by device ID. The background thread and the
    /// input loop both use it, always under lock(shown). Clearing it makes every device print again
    /// at the next report.
    /// </summary>
    private static readonly Dictionary<string, string> shown = new Dictionary<string, string>();

    public static void Main(string[] args)
    {
        // "--debug" may appear anywhere, so it is removed first to keep the positional words in
        // order. For example "a b --debug" gives words = [a, b].
        List<string> words = args.Where(arg => arg != "--debug").ToList();
        if (words.Count < 2)
        {
            Console.WriteLine("usage: USERNAME PASSWORD [ADVANCED_SETUP] [MOCK_URL] [--debug]");
            return;
        }

        // Console.WriteLine is used as the console handler only with --debug; otherwise null is
        // passed.
        Action<string> console = args.Contains("--debug") ? Console.WriteLine : null;
        using CrestronHome home = new CrestronHome((creation, resources) => new Platform(creation, resources), console);
        home.start();

        // The first word goes to IPAddressKey and the second to LocalAPIKeyKey. A missing third or
        // fourth word becomes an empty string, not an absent key.
        ConfigurationItemErrors errors = home.apply("Connect To Fireplace", new Dictionary<string, DriverEntityValue?>
        {
            ["IPAddressKey"] = words[0],
            ["LocalAPIKeyKey"] = words[1],
            ["AdvancedSetupKey"] = words.Count > 2 ? words[2] : string.Empty,
            ["MockUrlKey"] = words.Count > 3 ? words[3] : string.Empty
        });
        // apply returns null when no item is marked; otherwise each marked item is printed as
        // key=error.
        Console.WriteLine(errors == null ? "configured" : "errors: " + string.Join(", ", errors.Select(item => item.Key + "=" + item.Value)));

        // The thread is a background thread, so it does not keep the process alive once the input
        // loop ends.
        new Thread(() => { while (true) { report(home); Thread.Sleep(1000); } }) { IsBackground = true }.Start();

        string line;
        // The loop ends at end of input, where ReadLine returns null, or on "quit".
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // A failing command, such as a bad number or no paired device, prints "? " and its
            // message, and the loop carries on.
            try
            {
                command(home, line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e)
            {
                Console.WriteLine("? " + e.Message);
            }
            // The state is shown right after a command instead of waiting up to a second for the
            // background thread.
            report(home);
        }
    }

    private static void command(CrestronHome home, string[] word)
    {
        // The paired devices are looked up again for each command. When none is paired,
        // FirstOrDefault gives null and the command throws, which the loop prints.
        CPLLCSDKPairedFirePlace fireplace = devices(home).OfType<CPLLCSDKPairedFirePlace>().FirstOrDefault();
        CPLLCSDKPairedLight light = devices(home).OfType<CPLLCSDKPairedLight>().FirstOrDefault();
        string value = word.Length > 1 ? word[1] : string.Empty;

        // A blank line gives the empty string, which falls to default and prints the command list.
        switch (word.Length == 0 ? string.Empty : word[0])
        {
            case "on": fireplace.setClose(); break;
            case "off": fireplace.setOpen(); break;
            case "flame": fireplace.setFlame(long.Parse(value)); break;
            // The guards are tried in order: "fan on" and "fan off" switch the fan, and any other
            // word is parsed as a speed. A bare "fan" parses an empty string and throws
            // FormatException.
            case "fan" when value == "on": fireplace.setFanOn(); break;
            case "fan" when value == "off": fireplace.setFanOff(); break;
            case "fan": fireplace.setFanSpeed(long.Parse(value)); break;
            case "pilot": fireplace.setPilot(value == "on"); break;
            case "thermostat": fireplace.setThermostat(value == "on"); break;
            case "setpoint": fireplace.setSetpoint(double.Parse(value)); break;
            case "timer": fireplace.setSleepTimer(long.Parse(value)); break;
            case "light" when value == "on": light.setOn(); break;
            case "light" when value == "off": light.setOff(); break;
            // setI takes no argument and reads I, so the level must be stored on the paired light
            // first.
            case "light": light.I = double.Parse(value); light.setI(); break;
            // reset and beep go to the wrapped device itself. The cast throws InvalidCastException
            // if that device is not an IntelliFireFireplace.
            case "reset": ((IntelliFireFireplace)fireplace.Device).setSoftReset(); break;
            case "beep": ((IntelliFireFireplace)fireplace.Device).setBeep(); break;
            case "refresh": fireplace.pollingUpdate(); break;
            case "show": lock (shown) { shown.Clear(); } break;
            case "restart":
                // Reports errors the same way as the first apply, then clears shown so the
                // restarted devices print in full.
                ConfigurationItemErrors errors = home.restart();
                Console.WriteLine(errors == null ? "restarted" : "errors: " + string.Join(", ", errors.Select(item => item.Key + "=" + item.Value)));
                lock (shown) { shown.Clear(); }
                break;
            default:
                Console.WriteLine("commands: on, off, flame N, fan N|on|off, pilot on|off, thermostat on|off, setpoint N, timer SECONDS, light on|off|N, reset, beep, refresh, show, restart, quit");
                break;
        }
    }

    /// <summary>
    /// Copies the values under a lock on PairedDevices, so callers can iterate the copy without
    /// holding the lock.
    /// </summary>
    private static List<object> devices(CrestronHome home)
    {
        lock (home.PairedDevices)
        {
            return home.PairedDevices.Values.ToList();
        }
    }

    // Prints each paired device whose state changed since it was last shown
    private static void report(CrestronHome home)
    {
        lock (shown)
        {
            foreach (object device in devices(home))
            {
                // Lights are printed here with their level rounded to a whole number. Every other
                // device uses its own ToString; a paired fireplace passes that on to its wrapped
                // device.
                string text = device is CPLLCSDKPairedLight light ? $"{light.Name}: on={light.isOn} level={light.I:0} available={light.isAvailable}" : device.ToString();
                // Each paired device is cast to SOLNOTECBaseDevice for its ID, and this throws for
                // any other type.
                string id = ((SOLNOTEC.BaseClass.SOLNOTECBaseDevice)device).ID;
                // Prints when the device is new or its text differs from the last text shown for
                // it.
                if (!shown.TryGetValue(id, out string before) || before != text)
                {
                    shown[id] = text;
                    Console.WriteLine(text);
                }
            }
        }
    }
}

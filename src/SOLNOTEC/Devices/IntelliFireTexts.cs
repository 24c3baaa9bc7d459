/*
 * A fixed table from integer ids to every text the IntelliFire driver uses: field and key names
 * for saved state and discovery, module HTTP paths and form bodies, /poll keys, local command
 * names, error texts, device name parts and console messages. Callers pass an id to lookup and get
 * the text back, or an empty string when the id is not in the table. Many entries are pieces that
 * callers join around a value, such as an opening "address [" and a closing "] gave no module
 * serial". Others are composite format templates filled with string.Format.
 */
using System.Collections.Generic;

namespace SOLNOTEC.Devices
{
    // The texts of the IntelliFire driver: wire names the module and the cloud agree on, and console and error messages
    internal static class IntelliFireTexts
    {
        /// <summary>
        /// Built once when the class is first used and never written again. A collection
        /// initializer calls Add for each entry, so two entries with the same id would throw while
        /// the type initializes, and every later use of the class would then fail. Values may
        /// repeat: for example "timer", the form content type and "SOLNOTEC.IntelliFire address ["
        /// each sit under more than one id. When editing a template, keep its placeholders in step
        /// with its callers. The state line at the end takes twelve arguments, {0} through {11}.
        /// </summary>
        private static readonly Dictionary<int, string> texts = new Dictionary<int, string>()
        {
            // saved state and discovery
            { 389863130, "serial" },
            { 389863111, "name" },
            { 389863090, "brand" },
            { 389863102, "api_key" },
            { 389863083, "address" },
            { 389863061, "fan" },
            { 389863043, "light" },
            { 389863055, "thermostat" },
            { 389863036, "user_id" },
            { 389863019, "fireplaces" },
            { 389863418, "IFT-search" },
            { 389863403, "ip" },

            // module HTTP
            { 389863346, "http://" },
            { 389863356, "/" },
            { 389863327, "/poll" },
            { 389860767, "/get_challenge" },
            { 389860723, "/post" },
            { 389860734, "command={0}&value={1}&user={2}&response={3}" },
            { 389863332, "application/x-www-form-urlencoded" },
            { 389862030, "application/x-www-form-urlencoded" },
            { 389860817, "post:command={0}&value={1}" },
            { 389860753, "x2" },
            { 389860867, "true" },

            // /poll keys
            { 389861334, "power" },
            { 389861314, "pilot" },
            { 389861326, "hot" },
            { 389861300, "height" },
            { 389861281, "fanspeed" },
            { 389861264, "setpoint" },
            { 389861251, "temperature" },
            { 389861233, "timer" },
            { 389861245, "timeremaining" },
            { 389861201, "prepurge" },
            { 389861184, "battery" },
            { 389861170, "feature_light" },
            { 389861158, "feature_fan" },
            { 389861140, "feature_thermostat" },
            { 389861133, "power_vent" },
            { 389860578, "ipv4_address" },
            { 389860432, "errors" },
            { 389860445, "fw_ver_str" },
            { 389860402, "fw_version" },
            { 389860561, "connection_quality" },
            { 389860558, "conn_quality" },
            { 389860526, "downtime" },
            { 389860505, "down_time" },
            { 389860467, "uptime" },
            { 389860476, "up_time" },

            // local command names
            { 389859941, "flame_height" },
            { 389859846, "fan_speed" },
            { 389860231, "thermostat_setpoint" },
            { 389860141, "timer" },
            { 389859579, "soft_reset" },
            { 389859544, "beep" },

            // error texts by module error code
            { 389861811, "Pilot Flame Error" },
            { 389861803, "Flame Error" },
            { 389861785, "Fan Delay" },
            { 389861769, "Maintenance" },
            { 389861731, "Disabled" },
            { 389861720, "Lights Error" },
            { 389861704, "Accessory Error" },
            { 389861695, "Soft Lockout" },
            { 389861649, "Lockout" },
            { 389861637, "Offline" },
            { 389861117, "ECM Offline" },
            { 389860439, "Error " },

            // device texts
            { 389861391, "Fireplace " },
            { 389861884, "IntelliFire" },
            { 389861827, "IntelliFire Fireplace" },
            { 389861842, " Fireplace" },
            { 389859513, "_light" },
            { 389859498, " Light" },
            { 389861349, "module" },
            { 389861369, "cloud" },
            { 389859780, "," },

            // SOLNOTECIntelliFire
            { 389864265, "SOLNOTEC.IntelliFire Dispose" },
            { 389864232, "SOLNOTEC.IntelliFire setConsole" },
            { 389864206, "SOLNOTEC.IntelliFire Link username [" },
            { 389863656, "]" },
            { 389863632, "SOLNOTEC.IntelliFire Link address [" },
            { 389863602, "] is not an IP address (ip or ip:port)" },
            { 389863598, "SOLNOTEC.IntelliFire signed in, but no fireplace is linked to this account" },
            { 389863545, "SOLNOTEC.IntelliFire Link" },
            { 389863509, "SOLNOTEC.IntelliFire refreshCloud" },
            { 389863476, "SOLNOTEC.IntelliFire sign in refused, check the username and password, status [{0}]" },
            { 389863875, "SOLNOTEC.IntelliFire sign in failed, status [{0}]" },
            { 389863836, "SOLNOTEC.IntelliFire createFireplace serial [" },
            { 389863807, "] name [" },
            { 389863780, "SOLNOTEC.IntelliFire announce [{0}] established [{1}]" },
            { 389863758, "SOLNOTEC.IntelliFire update [{0}]" },
            { 389863725, "SOLNOTEC.IntelliFire {0} cloud command [{1}] value [{2}]" },
            { 389863166, "SOLNOTEC.IntelliFire saveState" },
            { 389863000, "SOLNOTEC.IntelliFire loadState [" },
            { 389862969, "SOLNOTEC.IntelliFire loadState" },
            { 389862936, "SOLNOTEC.IntelliFire search" },
            { 389863376, "SOLNOTEC.IntelliFire identify address " },
            { 389863306, "SOLNOTEC.IntelliFire address [" },
            { 389863248, "] gave no module serial" },
            { 389863224, "SOLNOTEC.IntelliFire address [" },
            { 389863173, "] module serial [" },
            { 389862642, "] is not linked to this account" },
            { 389862637, "SOLNOTEC.IntelliFire identify" },
            { 389862606, "SOLNOTEC.IntelliFire Refresh" },
            { 389862569, "SOLNOTEC.IntelliFire read soon, serial " },
            { 389862542, "SOLNOTEC.IntelliFire poll" },
            { 389862506, "SOLNOTEC.IntelliFire read serial " },
            { 389862474, "SOLNOTEC.IntelliFire address [" },
            { 389862443, "] answers for another fireplace, address cleared" },
            { 389862908, "SOLNOTEC.IntelliFire startPush " },
            { 389862878, "SOLNOTEC.IntelliFire push " },
            { 389862861, "SOLNOTEC.IntelliFire pushLoop " },
            { 389862830, "SOLNOTEC.IntelliFire pushLoop" },
            { 389862794, " ended" },

            // IntelliFireFireplace
            { 389861086, "{0} state [{1}] setpoint [{2}] address [{3}] available [{4}]" },
            { 389861050, "SOLNOTEC.IntelliFire " },
            { 389861033, " setAddress [" },
            { 389861016, "SOLNOTEC.IntelliFire {0} setFeatures fan [{1}] light [{2}] thermostat [{3}]" },
            { 389860958, " notifyChanged " },
            { 389860942, " disconnect" },
            { 389860926, " readLocal " },
            { 389860909, " readLocal" },
            { 389860878, " applyPayload from " },
            { 389860396, " applyPayload" },
            { 389860382, "SOLNOTEC.IntelliFire {0} updateAvailability [{1}]" },
            { 389860835, " errorText" },
            { 389860790, "SOLNOTEC.IntelliFire {0} sendLocal command [{1}] value [{2}]" },
            { 389860684, " sendLocal" },
            { 389860642, "SOLNOTEC.IntelliFire {0} sendCommand command [{1}] cloud command [{2}] value [{3}]" },
            { 389860618, "SOLNOTEC.IntelliFire {0} command [{1}] value [{2}] was not accepted by the module or the cloud" },
            { 389860021, " setClose" },
            { 389860015, " setOpen" },
            { 389859969, "SOLNOTEC.IntelliFire {0} setFlame [{1}]" },
            { 389859928, " setFanOn" },
            { 389859913, " setFanOff" },
            { 389859903, "SOLNOTEC.IntelliFire {0} setFanSpeed [{1}]" },
            { 389860342, "SOLNOTEC.IntelliFire {0} setLightLevel [{1}]" },
            { 389860314, "SOLNOTEC.IntelliFire {0} setPilot [{1}]" },
            { 389860286, "SOLNOTEC.IntelliFire {0} setThermostat [{1}]" },
            { 389860221, "SOLNOTEC.IntelliFire {0} setSetpoint [{1}]" },
            { 389860164, "SOLNOTEC.IntelliFire {0} setSleepTimer [{1}]" },
            { 389860102, " setSoftReset" },
            { 389859560, " setBeep" },
            { 389859527, " pollingUpdate" },

            // IntelliFireLight
            { 389859479, "on [{0}] level [{1}] available [{2}]" },
            { 389859470, "SOLNOTEC.IntelliFire {0} setLevel [{1}]" },
            { 389859408, "SOLNOTEC.IntelliFire " },
            { 389859400, " setOn" },
            { 389859386, " setOff" },
            { 389859365, "SOLNOTEC.IntelliFire {0} setI [{1}]" },

            // IntelliFireState
            { 389859342, "power [{0}] pilot [{1}] hot [{2}] height [{3}] fan [{4}] light [{5}] thermostat [{6}] setpoint [{7}] temperature [{8}] timer [{9}] minutes left [{10}] errors [{11}]" }
        };

        /// <summary>
        /// Returns string.Empty for an unknown id, not null and not an exception. A caller that
        /// concatenates gets a missing piece rather than a crash, and a template that is not found
        /// formats to an empty string. Lookups need no lock because nothing in this code writes to
        /// the table after it is built, and Dictionary allows concurrent readers that do not modify
        /// it.
        /// </summary>
        public static string lookup(int id)
        {
            string text;

            // For example, lookup(389863656) gives "]". Leading and trailing spaces in entries
            // such as " setAddress [" or "Error " are part of the text and separate the name or
            // code that callers attach.
            return texts.TryGetValue(id, out text) ? text : string.Empty;
        }
    }
}

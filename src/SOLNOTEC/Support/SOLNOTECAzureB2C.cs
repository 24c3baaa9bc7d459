using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Support
{
    public class SOLNOTECAzureB2C
    {
        //--------------------------------
        //USAGE:
        //	JObject payload = SOLNOTECAzureB2C.claims(accessToken);
        //	long exp = ((long?)payload["exp"]).GetValueOrDefault();

        public static JObject claims(string token)
        {
            //the JWT's payload (header.payload.signature, base64url) as a JObject; empty for null, empty or malformed

            try
            {
                string[] parts = (token ?? string.Empty).Split('.');
                // A token with no dot gives an empty object.
                if (parts.Length < 2) { return new JObject(); }

                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                // Pads to a multiple of four. A length of 10 gets two '=' to reach 12; a length of
                // 12 gets none.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');

                // A payload that is not a JSON object throws here, and the catch returns empty.
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            }
            catch (Exception)
            {
                return new JObject();
            }
        }
    }
}

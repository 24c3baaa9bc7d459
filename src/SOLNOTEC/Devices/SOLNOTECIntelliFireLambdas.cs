namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECIntelliFire
    {
        // The filters and selectors the controller hands to its queries
        private sealed class bb
        {
            internal static readonly bb acj = new bb();

            // An address as written in the settings, trimmed
            internal string acv(string b)
            {
                return (b ?? string.Empty).Trim();
            }

            internal bool dya(string b)
            {
                return !string.IsNullOrEmpty(b);
            }

            // Written but not an address the module can be reached at
            internal bool acw(string b)
            {
                return !isAddress(b);
            }

            internal bool acx(string b)
            {
                return !string.IsNullOrEmpty(b);
            }

            internal bool acv(IntelliFireFireplace b)
            {
                return b.isLocal;
            }

            internal bool acw(IntelliFireFireplace b)
            {
                return b.isAvailable;
            }

            internal bool acx(IntelliFireFireplace b)
            {
                return b.isEstablished;
            }

            internal string dyb(IntelliFireFireplace b)
            {
                return b.Address;
            }

            internal string dyc(IntelliFireFireplace b)
            {
                return b.Address;
            }

            // Reached at its module address on the last read
            internal bool acy(IntelliFireFireplace b)
            {
                return b.isLocal && b.getReachable();
            }

            // No module address known yet
            internal bool acz(IntelliFireFireplace b)
            {
                return !b.isLocal;
            }
        }
    }
}

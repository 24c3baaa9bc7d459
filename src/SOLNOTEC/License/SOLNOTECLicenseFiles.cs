namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        // True only in a development (DEBUG) build: development settings such as the Mock Url show
        public static bool isDevelopment()
        {
#if DEBUG
            return true;
#else
            return false;
#endif
        }
    }
}

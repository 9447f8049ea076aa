/*
 * Compile-time constants: the app name, the log tag used by Common.logMsg, and boolean flags.
 */
namespace SymeVio
{
    public class Constants
    {
        public const string m_sMUAppName = "Android.SymeVio";
        public const string LOG = "pelleto.symevio";
        public const bool DEBUG = false;
        public const bool m_bLog = true;
        public const bool m_bGC = true;
        public const bool m_bUnbindViews = true;
    }
}

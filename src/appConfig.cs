/*
 * Holds the settings that processConfig reads from config.txt. A key missing from the file leaves
 * its field null, or zero for timeoutsec. Handlers compare these values against literal strings.
 */
namespace webSocketDrv
{
    static class appConfig
    {
        public static string webSocketPort;
        public static string comPortCustDisp;
        public static string comportScale;
        public static string comportCashReg;
        public static string custDispProtocol;
        public static string scaleProtocol;
        public static string cashRegProtocol;
        public static string cashRegType;
        public static string scaleType;
        public static string custDispType;
        public static string websockPrefix;
        public static decimal timeoutsec;
    }
}

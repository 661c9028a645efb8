/*
 * Shared between the receive handler and sendReply: the latest message and its sender, plus the
 * display character-set flag.
 */
using StackExchange.NetGain;

namespace webSocketDrv
{
    static class appData
    {
        public static Connection webSockConnection;
        public static NetContext webSockContext;
        public static string inString;
        public static bool custDispDefCharsSet;
    }
}

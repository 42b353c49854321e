/*
 * Action names that PLCClient handles itself rather than passing to the connector.
 */
namespace common_agent
{
    public static class ActionDefs
    {
        public const string ConnectId = "connect";
        public const string DisconnectId = "disconnect";
    }
}

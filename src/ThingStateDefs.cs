/*
 * State strings PLCClient publishes: connected and disconnected after those actions, error for
 * failed connects, with_error for failed writes and unknown actions.
 */
namespace common_agent
{
    public static class ThingStateDefs
    {
        public const string DisconnectedStateValue = "disconnected";
        public const string ConnectedStateValue = "connected";
        public const string ErrorStateValue = "error";
        public const string WithErrorStateValue = "with_error";
    }
}

/*
 * Reserved property names PLCClient intercepts: configuration is applied, state is ignored.
 */
namespace common_agent
{
    public static class PropertyDefs
    {
        public const string ConfigId = "_configuration";
        public const string StateId = "_state";
    }
}

/*
 * Factory that PLCClient calls to build a connector from the thing key, current configuration and
 * publisher.
 */
using System.Collections.Generic;
using Google.Protobuf.WellKnownTypes;

namespace common_agent
{
    public interface IPLCCreator
    {
        IPLCConnector CreateConnector(ulong id, Dictionary<string, object> configuration, common_agent.PublishUpdate publisher);
    }
}

using CommandLine;

namespace common_agent
{
    public class Options
    {
        [Option('i', "id", Required = false, HelpText = "Id of this agent")]
        public string Id { get; set; }

        /// <summary>
        /// Used as host:port for an unencrypted gRPC channel; the default points at the local
        /// machine.
        /// </summary>
        [Option('g', "gateway", Required = false, Default = "127.0.0.1:9090", 
            HelpText = "Ip of IoTHub gateway module this agent is supposed to connect to")]
        public string Gateway { get; set; }

        [Option("version", Required = false, HelpText = "Will print the agent version and quit")]
        public bool Version { get; set; }
    }
}

using System;
using System.IO;
using common_agent;
using Gateway;
using Grpc.Core;
using Xunit;
using static common_agent.Tests.GatewayHarness;

namespace common_agent.Tests
{
    public class TlsTests
    {
        private static readonly string Cert = Path.Combine(AppContext.BaseDirectory, "tls", "localhost.crt");
        private static readonly string Key = Path.Combine(AppContext.BaseDirectory, "tls", "localhost.key");

        [Fact]
        public void RunConnectsOverTls()
        {
            var tls = new KeyCertificatePair(File.ReadAllText(Cert), File.ReadAllText(Key));
            var harness = new GatewayHarness(new[] {new AgentCommand {Thing = new Thing {Id = Id("boiler")}}}, tls: tls, ca: Cert);

            WaitFor(() => harness.Lines("ack ").Length == 1);
            harness.Stop();

            Assert.Equal(new[] {"Thing boiler"}, harness.Agent.Calls);
        }

        [Fact]
        public void MissingOrUnreadableCaIsAnError()
        {
            Assert.Equal((null, Constants.ErrMissingCA), Utils.LoadTLSFiles("", Cert, Key));
            var (credentials, err) = Utils.LoadTLSFiles("/no/such/ca.pem", null, null);

            Assert.Null(credentials);
            Assert.NotNull(err);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Api;
using common_agent;
using Gateway;
using gateway_stub;
using Grpc.Core;
using Xunit;
using Action = Gateway.Action;

namespace common_agent.Tests
{
    /// <summary>
    /// Runs a recording agent through Client against the stand-in gateway on a free loopback port.
    /// </summary>
    internal sealed class GatewayHarness
    {
        public readonly RecordingAgent Agent = new RecordingAgent();
        public readonly StringWriter Output = new StringWriter();
        public readonly CancellationTokenSource Context = new CancellationTokenSource();
        public readonly Server Server;
        public readonly Task Run;

        public GatewayHarness(AgentCommand[] commands, string token = "secret", KeyCertificatePair tls = null,
            string ca = null, Gateway.Gateway.GatewayBase gateway = null)
        {
            gateway ??= new StandInGateway("secret", commands, TextWriter.Synchronized(Output));
            Server = StandInGateway.Start(0, gateway, tls);
            var cfg = AgentConfig.NewFullConfig("test", token, "127.0.0.1:" + Server.Ports.First().BoundPort, ca, null, null, false);
            Run = Task.Run(() => Client.NewClient(cfg).Run(Agent, Context));
        }

        public string[] Lines(string prefix)
        {
            return Output.ToString().Split('\n').Where(line => line.StartsWith(prefix)).Select(line => line.Trim()).ToArray();
        }

        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition() && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }

            Assert.True(condition());
        }

        public void Stop()
        {
            Context.Cancel();
            Assert.True(Run.Wait(TimeSpan.FromSeconds(15)));
            Server.KillAsync().Wait();
        }

        /// <summary>
        /// A GatewayService of its own, outside Client, sending to the given address.
        /// </summary>
        public static GatewayService ServiceTo(string address)
        {
            var service = new GatewayService(new Metadata(), CancellationToken.None);
            service.SetGatewayClient(new Gateway.Gateway.GatewayClient(new Channel(address, ChannelCredentials.Insecure)));
            return service;
        }

        public static ID Id(string name)
        {
            return new ID {ThingId = 1, Name = name};
        }
    }

    /// <summary>
    /// Records each handler call as "Handler name"; a write fails with "read only".
    /// </summary>
    internal sealed class RecordingAgent : IBaseAgent
    {
        public readonly List<string> Calls = new List<string>();
        public IService Service;
        public bool Closed;

        public Errors Initialize(CancellationToken ctx, IService service)
        {
            Service = service;
            return null;
        }

        public Errors HandleThing(Thing thing) => Record("Thing " + thing.Id.Name);
        public Errors HandleConfiguration(Config config) => Record("Config " + config.Id.Name);
        public Errors HandleProperty(Property property) => Record("Property " + property.Id.Name);
        public Errors HandleDelete(Delete delete) => Record("Delete " + delete.Id.Name);
        public Errors HandleMultipleWrite(Writes writes) => Record("Writes " + writes.Writes_.Count);
        public Errors HandleAction(Action action) => Record("Action " + action.Id.Name);
        public Errors HandleComState(ComState state) => Record("ComState " + state.Status);

        public Errors HandleWrite(Write write)
        {
            Record("Write " + write.Id.Name);
            return new Errors("read only");
        }

        public Errors Close()
        {
            Closed = true;
            return null;
        }

        private Errors Record(string call)
        {
            Calls.Add(call);
            return null;
        }
    }
}

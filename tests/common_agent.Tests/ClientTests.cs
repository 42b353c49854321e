using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Api;
using common_agent;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;
using Action = Gateway.Action;
using static common_agent.Tests.GatewayHarness;

namespace common_agent.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// Ends every command stream at once, so that the agent reconnects.
        /// </summary>
        private sealed class EndingGateway : Gateway.Gateway.GatewayBase
        {
            public int Calls;

            public override Task ReceiveCommand(IAsyncStreamReader<Ack> requestStream,
                IServerStreamWriter<AgentCommand> responseStream, ServerCallContext context)
            {
                Interlocked.Increment(ref Calls);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// The channels to the target that Grpc.Core still holds, that is, not shut down.
        /// </summary>
        private static int ChannelsTo(string target)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            lock (typeof(GrpcEnvironment).GetField("staticLock", flags).GetValue(null))
            {
                var channels = (HashSet<Channel>) typeof(GrpcEnvironment).GetField("registeredChannels", flags).GetValue(null);
                return channels.Count(channel => channel.Target == target);
            }
        }

        [Fact]
        public void RunHandsEachCommandToItsHandlerAndAcksInOrder()
        {
            var commands = new[]
            {
                new AgentCommand {Thing = new Thing {Id = Id("boiler")}},
                new AgentCommand {Property = new Property {Id = Id("temperature")}},
                new AgentCommand {Config = new Config {Id = Id("_configuration")}},
                new AgentCommand {Write = new Write {Id = Id("setpoint")}},
                new AgentCommand {Writes = new Writes {Writes_ = {new Write {Id = Id("mode")}}}},
                new AgentCommand {Action = new Action {Id = Id("reset")}},
                new AgentCommand {CommunicationStatus = new ComState {Status = ComState.Types.ComStatus.Connected}},
                new AgentCommand {Delete = new Delete {Id = Id("boiler")}},
                new AgentCommand(),
                new AgentCommand {ActionRequest = new Action {Id = Id("reset")}}
            };
            var harness = new GatewayHarness(commands);

            WaitFor(() => harness.Lines("ack ").Length == commands.Length);
            harness.Stop();

            Assert.Equal(new[]
            {
                "Thing boiler", "Property temperature", "Config _configuration", "Write setpoint", "Writes 1",
                "Action reset", "ComState Connected", "Delete boiler"
            }, harness.Agent.Calls);
            Assert.Equal(new[]
            {
                "ack Thing: Ok", "ack Property: Ok", "ack Config: Ok", "ack Write: Error read only", "ack Writes: Ok",
                "ack Action: Ok", "ack CommunicationStatus: Ok", "ack Delete: Ok",
                "ack None: Error Unknown command received", "ack ActionRequest: Error Unknown command received"
            }, harness.Lines("ack "));
            Assert.True(harness.Agent.Closed);
        }

        [Fact]
        public async Task WrongTokenEndsRun()
        {
            var harness = new GatewayHarness(new AgentCommand[0], "wrong");

            await harness.Run.WaitAsync(TimeSpan.FromSeconds(15));
            Assert.True(harness.Agent.Closed);
            Assert.Single(harness.Lines("refused"));
        }

        [Fact]
        public void ReconnectsShutOldChannelsDown()
        {
            var gateway = new EndingGateway();
            var harness = new GatewayHarness(new AgentCommand[0], gateway: gateway);

            WaitFor(() => gateway.Calls >= 4);
            var open = ChannelsTo("127.0.0.1:" + harness.Server.Ports.First().BoundPort);
            harness.Stop();

            // The first channel stays, as the service still sends through it; at most the current
            // attempt's is open beside it.
            Assert.InRange(open, 1, 2);
        }

        [Fact]
        public void NewClientRejectsAnIncompleteConfig()
        {
            Assert.ThrowsAny<Exception>(() => Client.NewClient(AgentConfig.NewBasicConfig("test", "", "gw:1", false)));
            Assert.ThrowsAny<Exception>(() => Client.NewClient(AgentConfig.NewBasicConfig(null, "t", "gw:1", false)));
            Assert.ThrowsAny<Exception>(() => Client.NewClient(AgentConfig.NewBasicConfig("test", "t", "", false)));
        }

        [Fact]
        public async Task SendsReturnTheGatewaysAck()
        {
            var harness = new GatewayHarness(new AgentCommand[0]);
            WaitFor(() => harness.Lines("agent connected").Length == 1);
            var service = harness.Agent.Service;
            var timeout = TimeSpan.FromSeconds(10);
            var update = new UpdateBuilder();
            update.AddTimedDelta(1, "setpoint", 1234, Delta.Types.DeltaType.Write, Value.ForNumber(60));
            var request = SingleCommandBuilder.CreateCommand(1, "reset", CommandRequest.Types.CommandType.Action, new Struct());

            var acks = new[]
            {
                await service.UpdateValue(update.Get()).Wait(timeout),
                await service.ResponseToAction(new ActionResponse {Id = Id("reset")}).Wait(timeout),
                await service.TriggerEvent(new Trigger {Id = Id("alarm")}).Wait(timeout),
                await service.ASynchronousRequestCommand(request).Wait(timeout)
            };
            harness.Stop();

            Assert.All(acks, ack => Assert.Equal(ResponseStatus.Success, ack.Status));
            Assert.Equal(new[] {"update thing 1 setpoint Write: timestamp 1234 value 60"}, harness.Lines("update"));
        }

        [Fact]
        public async Task UnansweredOrFailedSendsGiveErrorAcks()
        {
            var timedOut = await new Token(CancellationToken.None).Wait(TimeSpan.FromMilliseconds(50));
            var service = ServiceTo("127.0.0.1:1");

            var failed = await service.TriggerEvent(new Trigger()).Wait(TimeSpan.FromSeconds(10));

            Assert.Equal(new Ack {Status = ResponseStatus.Error, Msg = "took too long"}, timedOut);
            Assert.Equal(ResponseStatus.Error, failed.Status);
            Assert.Contains("Unavailable", failed.Msg);
        }

        [Fact]
        public async Task AReplyAtTheTimeoutGivesOneOfTheTwoAcks()
        {
            var success = new Ack {Status = ResponseStatus.Success};
            var timedOut = new Ack {Status = ResponseStatus.Error, Msg = "took too long"};
            for (var i = 0; i < 2000; i++)
            {
                var token = new Token(CancellationToken.None);
                var start = new Barrier(2);
                var reply = Task.Run(() => { start.SignalAndWait(); token.Done(new Ack(success), null); });
                var timeout = Task.Run(() => { start.SignalAndWait(); token.Done(null, Constants.ErrTimedOut); });
                await Task.WhenAll(reply, timeout);

                Assert.Contains(await token.Wait(TimeSpan.FromSeconds(10)), new[] {success, timedOut});
            }
        }
    }
}

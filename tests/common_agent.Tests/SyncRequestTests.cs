using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using common_agent;
using Gateway;
using gateway_stub;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;
using Action = Gateway.Action;
using static common_agent.Tests.GatewayHarness;
using static gateway_stub.StandInGateway;

namespace common_agent.Tests
{
    public class SyncRequestTests
    {
        /// <summary>
        /// Answers every sync request with the same sequence of commands, then keeps the stream
        /// open until the agent goes.
        /// </summary>
        private sealed class SequenceGateway : Gateway.Gateway.GatewayBase
        {
            private readonly AgentCommand[] _sequence;

            public SequenceGateway(params AgentCommand[] sequence)
            {
                _sequence = sequence;
            }

            public override async Task SendSyncCommandRequest(CommandRequest request,
                IServerStreamWriter<AgentCommand> responseStream, ServerCallContext context)
            {
                foreach (var command in _sequence)
                {
                    await responseStream.WriteAsync(command);
                }

                await Task.Delay(Timeout.Infinite, context.CancellationToken);
            }
        }

        private static (AgentCommand[], Errors) Request(Gateway.Gateway.GatewayBase gateway, double timeoutSeconds = 10)
        {
            var server = StandInGateway.Start(0, gateway);
            var service = ServiceTo("127.0.0.1:" + server.Ports.First().BoundPort);
            var payload = new Struct {Fields = {["rate"] = Value.ForNumber(5)}};
            var request = SingleCommandBuilder.CreateCommand(1, "_configuration", CommandRequest.Types.CommandType.Config, payload);

            var result = service.SynchronousRequestCommand(request, TimeSpan.FromSeconds(timeoutSeconds));
            server.KillAsync().Wait();
            return result;
        }

        [Fact]
        public void SyncRequestReturnsTheGatewaysAnswer()
        {
            var (commands, err) = Request(new StandInGateway("secret", new AgentCommand[0], Console.Out));

            Assert.Null(err);
            var answer = Assert.Single(commands).ConfigurationResponse;
            Assert.Equal(Id("_configuration"), answer.Id);
            Assert.Equal(5, answer.Value.Fields["rate"].NumberValue);
        }

        [Fact]
        public void OnlyCommandsAfterTheLastConnectedUpToDisconnectedAreKept()
        {
            var before = new AgentCommand {ActionResponse = new ActionResponse {Id = Id("before")}};
            var kept = new AgentCommand {WriteValueResponse = new Write {Id = Id("kept")}};
            var after = new AgentCommand {ActionRequest = new Action {Id = Id("after")}};

            var (commands, err) = Request(new SequenceGateway(before, Status(ComState.Types.ComStatus.Connected),
                new AgentCommand(), kept, Status(ComState.Types.ComStatus.Disconnected), after));

            Assert.Null(err);
            Assert.Equal(new[] {kept}, commands);
        }

        [Fact]
        public void UnknownStatusAndUnlistedKindsAreErrors()
        {
            var connected = Status(ComState.Types.ComStatus.Connected);

            var (lostCommands, lost) = Request(new SequenceGateway(connected, Status(ComState.Types.ComStatus.Unknown, "device lost")));
            var (_, unlisted) = Request(new SequenceGateway(connected, new AgentCommand {Thing = new Thing()}));

            Assert.Null(lostCommands);
            Assert.Equal("device lost", lost.Message);
            Assert.Same(Constants.ErrUnknownCommand, unlisted);
        }

        [Fact]
        public void AGatewayThatSendsNoStatusTimesOut()
        {
            var request = Task.Run(() => Request(new SequenceGateway(Status(ComState.Types.ComStatus.Connected)), 0.5));

            Assert.True(request.Wait(TimeSpan.FromSeconds(15)));
            Assert.Equal((null, Constants.ErrTimedOut), request.Result);
        }
    }
}

// Stand-in for the IoTHub gateway. The real gateway is a server that commands other machines and
// is not rebuilt here: this small program only lets an agent built on common_agent run against
// something. It sends the commands of a file, prints the acks and whatever the agent sends, and
// answers every send with Success.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Api;
using Gateway;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

namespace gateway_stub
{
    /// <summary>
    /// The gateway service of the stand-in, printing to the given writer.
    /// </summary>
    public class StandInGateway : Gateway.Gateway.GatewayBase
    {
        private readonly string _token;
        private readonly AgentCommand[] _commands;
        private readonly TextWriter _out;

        public StandInGateway(string token, AgentCommand[] commands, TextWriter output)
        {
            _token = token;
            _commands = commands;
            _out = output;
        }

        /// <summary>
        /// Reads one AgentCommand in protobuf JSON from each non-empty line of the file.
        /// </summary>
        public static AgentCommand[] ReadCommands(string path)
        {
            return File.ReadAllLines(path)
                .Where(line => line.Trim() != "")
                .Select(line => JsonParser.Default.Parse<AgentCommand>(line))
                .ToArray();
        }

        /// <summary>
        /// Starts a server on 127.0.0.1 (port 0 picks a free one), with TLS when a key pair is given.
        /// </summary>
        public static Server Start(int port, Gateway.Gateway.GatewayBase gateway, KeyCertificatePair tls = null)
        {
            var credentials = tls == null
                ? ServerCredentials.Insecure
                : new SslServerCredentials(new[] {tls});
            var server = new Server
            {
                Services = {Gateway.Gateway.BindService(gateway)},
                Ports = {new ServerPort("127.0.0.1", port, credentials)}
            };
            server.Start();
            return server;
        }

        public override async Task ReceiveCommand(IAsyncStreamReader<Ack> requestStream,
            IServerStreamWriter<AgentCommand> responseStream, ServerCallContext context)
        {
            if (context.RequestHeaders.GetValue("token") != _token)
            {
                _out.WriteLine("refused an agent with a wrong token");
                throw new RpcException(new Status(StatusCode.NotFound, "unknown agent token"));
            }

            _out.WriteLine("agent connected: type " + context.RequestHeaders.GetValue("type"));
            foreach (var command in _commands)
            {
                await responseStream.WriteAsync(command);
                if (!await requestStream.MoveNext())
                {
                    return;
                }

                _out.WriteLine($"ack {command.DataCase}: {requestStream.Current.Status} {requestStream.Current.Msg}");
            }

            // The stream stays open until the agent goes.
            try
            {
                await Task.Delay(Timeout.Infinite, context.CancellationToken);
            }
            catch (TaskCanceledException)
            {
                _out.WriteLine("agent gone");
            }
        }

        public override Task<Ack> SendValueUpdate(Update request, ServerCallContext context)
        {
            foreach (var delta in request.Deltas)
            {
                var value = ValueUpdated.Parser.ParseFrom(delta.Value);
                _out.WriteLine($"update thing {delta.Id?.ThingId} {delta.Id?.Name} {delta.Type}: " +
                               $"timestamp {value.Timestamp} value {value.Value}");
            }

            return Success();
        }

        public override Task<Ack> SendActionResponse(ActionResponse request, ServerCallContext context)
        {
            _out.WriteLine("action response " + request);
            return Success();
        }

        public override Task<Ack> SendEventTrigger(Trigger request, ServerCallContext context)
        {
            _out.WriteLine("event trigger " + request);
            return Success();
        }

        public override Task<Ack> SendAsyncCommandRequest(CommandRequest request, ServerCallContext context)
        {
            _out.WriteLine("async command request " + request);
            return Success();
        }

        /// <summary>
        /// Streams Connected, one answer built from the request, then Disconnected.
        /// </summary>
        public override async Task SendSyncCommandRequest(CommandRequest request,
            IServerStreamWriter<AgentCommand> responseStream, ServerCallContext context)
        {
            _out.WriteLine("sync command request " + request);
            var payload = Struct.Parser.ParseFrom(request.Payload);
            var answer = new AgentCommand();
            switch (request.Type)
            {
                case CommandRequest.Types.CommandType.Config:
                    answer.ConfigurationResponse = new Config {Id = request.Id, Value = payload};
                    break;
                case CommandRequest.Types.CommandType.Action:
                    answer.ActionResponse = new ActionResponse {Id = request.Id, Output = Value.ForStruct(payload)};
                    break;
                default:
                    answer.WriteValueResponse = new Write {Id = request.Id, Value = Value.ForStruct(payload)};
                    break;
            }

            await responseStream.WriteAsync(Status(ComState.Types.ComStatus.Connected));
            await responseStream.WriteAsync(answer);
            await responseStream.WriteAsync(Status(ComState.Types.ComStatus.Disconnected));
        }

        /// <summary>
        /// A communication status command, as a sync request's answer is framed.
        /// </summary>
        public static AgentCommand Status(ComState.Types.ComStatus status, string msg = "")
        {
            return new AgentCommand {CommunicationStatus = new ComState {Status = status, Msg = msg}};
        }

        private static Task<Ack> Success()
        {
            return Task.FromResult(new Ack {Status = ResponseStatus.Success});
        }
    }

    public static class Program
    {
        /// <summary>
        /// PORT TOKEN COMMANDS_FILE [CERT KEY]: serves until Ctrl+C.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3 && args.Length != 5)
            {
                Console.Error.WriteLine("usage: gateway PORT TOKEN COMMANDS_FILE [CERT KEY]");
                return 1;
            }

            var tls = args.Length == 5
                ? new KeyCertificatePair(File.ReadAllText(args[3]), File.ReadAllText(args[4]))
                : null;
            var gateway = new StandInGateway(args[1], StandInGateway.ReadCommands(args[2]), Console.Out);
            var server = StandInGateway.Start(int.Parse(args[0]), gateway, tls);
            Console.WriteLine($"gateway stand-in listening on 127.0.0.1:{server.Ports.First().BoundPort}" +
                              (tls == null ? "" : " (TLS)"));

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
            server.ShutdownAsync().Wait();
            return 0;
        }
    }
}

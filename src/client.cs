using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Gateway;
using Grpc.Core;

namespace common_agent
{
    /// <summary>
    /// Keeps a command stream open to the gateway, passes each command to the agent, and reconnects
    /// after gRPC failures.
    /// </summary>
    public class Client : IRunnable
    {
        private readonly AgentConfig _cfg;
        private Metadata _metadata;
        private CloseCallback _closeAgent;
        private readonly ILogger _logger;
        
        /// <summary>
        /// Set in Run so that the Ctrl+C handler can close the agent that is currently running.
        /// </summary>
        private delegate Exception CloseCallback();

        // this time is in milliseconds and is not a timeout for the connection
        // but a time to wait until the keep alive script sends another ping to check the connection
        private const int KeepAliveTimeout = 180000;

        private Client(AgentConfig configuration)
        {
            _cfg = configuration;
            _logger = Logger.CreateLogger<Client>(_cfg.LogLevel);
        }

        /// <summary>
        /// Rejects a config with no token, type or gateway before anything connects. These three
        /// values are also sent as call metadata.
        /// </summary>
        public static Client NewClient(AgentConfig configuration)
        {
            if (string.IsNullOrEmpty(configuration.Token)
                || string.IsNullOrEmpty(configuration.Type)
                || string.IsNullOrEmpty(configuration.Gateway))
            {
                throw new Exception("Impossible to create agent: invalid configuration");
            }

            return new Client(configuration);
        }
        
        /// <summary>
        /// Closes the agent and exits the process with code 0 even when closing fails. The error is
        /// only logged.
        /// </summary>
        private void HandleCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            var closeErr = _closeAgent();
            if (closeErr != null)
            {
                _logger.LogError("Error while closing agent: " + closeErr.Message);
            }
            Environment.Exit(0);
        }

        public void Run(IBaseAgent agent, CancellationTokenSource ctx)
        {
            _closeAgent = agent.Close;
            // Register the function for handling the exit signal
            Console.CancelKeyPress += HandleCancelKeyPress;
            // The gateway identifies the agent from these headers, and every ReceiveCommand call
            // sends them.
            _metadata = new Metadata
            {
                { "type", _cfg.Type },
                { "token", _cfg.Token },
                { "protocol_version", Constants.ProtocolVersionValue }
            };
            
            var gatewayService = new GatewayService(_metadata, ctx.Token);
            // A null TLS result falls back to insecure credentials. Any second returned value is
            // ignored.
            var (tls, _) = Utils.LoadTLSFiles(_cfg.GatewayCA, _cfg.GatewayCliCert, _cfg.GatewayCliKey);

            // Each iteration creates a new channel and a child token source. Leaving the loop
            // requires cancellation of ctx, an initialization error, or a NotFound or
            // FailedPrecondition status.
            // The channel of the client that gatewayService sends through; it stays open while
            // gatewayService uses it.
            Channel serviceChannel = null;
            while (true)
            {
                _logger.LogInformation("Communicating: Agent-Gateway");
                var channel = new Channel(
                    _cfg.Gateway,
                    tls ?? ChannelCredentials.Insecure,
                    new[]
                    {
                        new ChannelOption("grpc.keepalive_time_ms", KeepAliveTimeout)
                    });
                // Linked to ctx so that cancelling ctx also stops the stream, while cancelling
                // this source at the end of an attempt only ends that attempt.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.Token);

                var grpcClient = new Gateway.Gateway.GatewayClient(channel);

                try
                {
                    // Initialize runs again on every reconnect, after the agent was closed by the
                    // previous failure.
                    var initErr = agent.Initialize(ctx.Token, gatewayService);
                    if (initErr != null)
                    {
                        _logger.LogError("Error during agent initialization: " + initErr.Message);
                        var closingErr = agent.Close();
                        if (closingErr != null)
                        {
                            _logger.LogError("Error closing the agent: " + closingErr.Message);
                        }

                        return;
                    }

                    // A gateway client left over from an earlier attempt is kept. After an RPC
                    // error it is reset to null, so the new channel's client is installed.
                    if (gatewayService.GetGatewayClient() == null)
                    {
                        gatewayService.SetGatewayClient(grpcClient);
                        serviceChannel = channel;
                    }
                    
                    RunWithCancel(agent, grpcClient, cts.Token);
                }
                catch (Exception e)
                {
                    // RunWithCancel blocks on .Result and Wait, so RPC failures arrive wrapped in
                    // another exception. Any other exception is rethrown and ends Run.
                    if (e.InnerException?.GetType() == typeof(RpcException)) {
                        var ex = (RpcException)e.InnerException;
                        _logger.LogWarning("RpcException status code: " + ex.Status.StatusCode);
                        _logger.LogWarning("RpcException status message: " + ex.Status.Detail);
                        
                        var closingErr = agent.Close();
                        if (closingErr != null)
                        {
                            _logger.LogError("Error closing the agent: " + closingErr.Message);
                        }

                        _logger.LogDebug("Restarting GatewayService...");
                        gatewayService.SetGatewayClient(null);
                        
                        switch (ex.StatusCode)
                        {
                            // These statuses will not change on a retry, so the agent stops
                            // instead of reconnecting.
                            case StatusCode.NotFound:
                            case StatusCode.FailedPrecondition:
                                _logger.LogCritical("Fatal error, exiting agent");
                                return;
                        }
                    } else
                        throw;
                }

                // cancel the client (and the runner thread)
                cts.Cancel();
                // Shut down this attempt's channel, and gatewayService's once gatewayService no
                // longer sends through it.
                if (channel != serviceChannel)
                    channel.ShutdownAsync().Wait();
                if (gatewayService.GetGatewayClient() == null && serviceChannel != null)
                {
                    serviceChannel.ShutdownAsync().Wait();
                    serviceChannel = null;
                }

                if (ctx.IsCancellationRequested)
                {
                    // end if context was cancelled, else retry connection
                    return;
                }

                _logger.LogDebug("Trying to reconnect...");
                // Waits one second between reconnect attempts so that a gateway that is down is
                // not retried in a tight loop.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Reads commands one at a time and acknowledges each one before reading the next, so acks
        /// stay in command order.
        /// </summary>
        private void RunWithCancel(IBaseAgent agent, Gateway.Gateway.GatewayClient grpcClient, CancellationToken ctsToken)
        {
            using var call = grpcClient.ReceiveCommand(_metadata, default, ctsToken);

            // Returns normally when the server ends the stream, which leads Run to reconnect
            // unless ctx was cancelled.
            while (call.ResponseStream.MoveNext(ctsToken).Result)
            {
                var command = call.ResponseStream.Current;
                var ack = new Api.Ack();

                Errors err;
                switch (command.DataCase)
                {
                    case AgentCommand.DataOneofCase.Thing:
                        // Call handle function of incoming thing command
                        err = agent.HandleThing(command.Thing);
                        break;
                    case AgentCommand.DataOneofCase.Property:
                        // Call handle function of incoming property command
                        err = agent.HandleProperty(command.Property);
                        break;
                    case AgentCommand.DataOneofCase.Delete:
                        // Call handle function of incoming delete command
                        err = agent.HandleDelete(command.Delete);
                        break;
                    case AgentCommand.DataOneofCase.Write:
                        // Call handle function of incoming write command
                        err = agent.HandleWrite(command.Write);
                        break;
                    case AgentCommand.DataOneofCase.Writes:
                        // Call handle function of incoming multi-write command
                        err = agent.HandleMultipleWrite(command.Writes);
                        break;
                    case AgentCommand.DataOneofCase.Action:
                        // Call handle function of incoming action command
                        err = agent.HandleAction(command.Action);
                        break;
                    case AgentCommand.DataOneofCase.CommunicationStatus:
                        // Call handle function of incoming communication status command
                        err = agent.HandleComState(command.CommunicationStatus);
                        break;
                    case AgentCommand.DataOneofCase.Config:
                        // Call handle function of incoming config command
                        err = agent.HandleConfiguration(command.Config);
                        break;
                    default:
                        // An unknown command is still acknowledged, with Error status, so the
                        // gateway receives a reply for every command.
                        err = new Errors("Unknown command received");
                        break;
                }

                if (err != null)
                {
                    ack.Status = Api.ResponseStatus.Error;
                    ack.Msg = err.Message;
                }
                else
                {
                    ack.Status = Api.ResponseStatus.Ok;
                }

                // Waiting here makes each ack finish writing before the next read. Cancellation
                // stops the wait.
                call.RequestStream.WriteAsync(ack).Wait(ctsToken);
            }
        }
    }
}

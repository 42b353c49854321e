using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Api;
using Grpc.Core;
using ValueTuple = System.ValueTuple;

namespace common_agent
{
    /// <summary>
    /// Sends agent messages to the gateway over gRPC, attaching the same metadata and cancellation
    /// token to every call.
    /// </summary>
    public class GatewayService : IService
    {
        /// <summary>
        /// Starts null and must be set through SetGatewayClient before any send does anything.
        /// </summary>
        private Gateway.Gateway.GatewayClient _gatewayClient;
        private readonly CancellationToken _gatewayContext;
        private readonly Metadata _grpcMetadata;

        public GatewayService(Metadata meta, CancellationToken ctx)
        {
            this._gatewayClient = null;
            this._gatewayContext = ctx;
            this._grpcMetadata = meta;
        }

        public Gateway.Gateway.GatewayClient GetGatewayClient()
        {
            return _gatewayClient;
        }

        public void SetGatewayClient(Gateway.Gateway.GatewayClient client)
        {
            _gatewayClient = client;
        }

        /// <summary>
        /// Returns at once; the unary call runs on a pool thread and its result or exception is
        /// handed to the token.
        /// </summary>
        public IWaitToken UpdateValue(Gateway.Update update)
        {
            Token token = new Token(_gatewayContext);
            Task.Run(async () =>
            {
                try
                {
                    // With no client set, ack is null and no error is raised, so the token
                    // completes with its own default Ack.
                    Ack ack = _gatewayClient?.SendValueUpdate(update, _grpcMetadata, cancellationToken: _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            }, _gatewayContext);
            return token;
        }

        public IWaitToken ResponseToAction(Gateway.ActionResponse response)
        {
            Token token = new Token(_gatewayContext);
            Task.Run(async () =>
            {
                try
                {
                    Ack ack = _gatewayClient?.SendActionResponse(response, _grpcMetadata, cancellationToken: _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            }, _gatewayContext);
            return token;
        }

        public IWaitToken TriggerEvent(Gateway.Trigger trigger)
        {
            Token token = new Token(_gatewayContext);
            Task.Run(async () =>
            {
                try
                {
                    Ack ack = _gatewayClient?.SendEventTrigger(trigger, _grpcMetadata, cancellationToken: _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            }, _gatewayContext);
            return token;
        }

        /// <summary>
        /// Same pattern as UpdateValue, for command requests whose answers arrive later rather than
        /// on this call.
        /// </summary>
        public IWaitToken ASynchronousRequestCommand(Gateway.CommandRequest request)
        {
            Token token = new Token(_gatewayContext);
            Task.Run(async () =>
            {
                try
                {
                    Ack ack = _gatewayClient?.SendAsyncCommandRequest(request, _grpcMetadata, cancellationToken: _gatewayContext);
                    token.Done(ack, null);
                }
                catch (Exception e)
                {
                    token.Done(null, e);
                }
            }, _gatewayContext);
            return token;
        }

        /// <summary>
        /// Blocks the caller until the server stream ends, a disconnect or error status arrives, the
        /// timeout passes, or the gateway context is cancelled.
        /// </summary>
        public ValueTuple<Gateway.AgentCommand[], Errors> SynchronousRequestCommand(Gateway.CommandRequest request,
            TimeSpan timeout)
        {
            // Linked to the gateway context, so cancelling that context also stops reading the
            // stream.
            using CancellationTokenSource syncToken =
                CancellationTokenSource.CreateLinkedTokenSource(new[] {_gatewayContext});
            // Null when no client is set; the reader task then returns at once and an empty array
            // comes back. Disposing the call on return also ends a read still in progress.
            using AsyncServerStreamingCall<Gateway.AgentCommand> stream =
                _gatewayClient?.SendSyncCommandRequest(request, _grpcMetadata, cancellationToken: _gatewayContext);

            List<Gateway.AgentCommand> commandList = new List<Gateway.AgentCommand>();
            Errors error = null;

            if (!Task.Run(async () =>
            {
                if (stream == null)
                {
                    return;
                }

                while (await stream.ResponseStream.MoveNext(syncToken.Token))
                {
                    Gateway.AgentCommand command = stream.ResponseStream.Current;
                    switch (command.DataCase)
                    {
                        case Gateway.AgentCommand.DataOneofCase.ActionRequest:
                        case Gateway.AgentCommand.DataOneofCase.ActionResponse:
                        case Gateway.AgentCommand.DataOneofCase.ConfigurationRequest:
                        case Gateway.AgentCommand.DataOneofCase.ConfigurationResponse:
                        case Gateway.AgentCommand.DataOneofCase.WriteValueRequest:
                        case Gateway.AgentCommand.DataOneofCase.WriteValueResponse:
                        case Gateway.AgentCommand.DataOneofCase.DeviceStatusUpdateCommand:
                            commandList.Add(command);
                            break;
                        // A Connected status discards everything gathered so far, so only commands
                        // after the last Connected are returned.
                        case Gateway.AgentCommand.DataOneofCase.CommunicationStatus:
                            if (command.CommunicationStatus.Status == Gateway.ComState.Types.ComStatus.Connected)
                            {
                                commandList = new List<Gateway.AgentCommand>();
                            }
                            else
                            {
                                // Disconnected ends reading without an error, returning whatever
                                // was collected since the last Connected.
                                if (command.CommunicationStatus.Status ==
                                    Gateway.ComState.Types.ComStatus.Disconnected)
                                {
                                    return;
                                }
                                else if (command.CommunicationStatus.Status == Gateway.ComState.Types.ComStatus.Unknown)
                                {
                                    // Unknown status turns the status message into the returned
                                    // error and drops the collected commands.
                                    error = new Errors(command.CommunicationStatus.Msg);
                                    return;
                                }
                            }

                            break;
                        // Messages with no payload set are skipped.
                        case Gateway.AgentCommand.DataOneofCase.None:
                            break;
                        default:
                            // Any command kind not listed above stops reading and reports an
                            // unknown-command error.
                            error = Constants.ErrUnknownCommand;
                            return;
                    }
                }
            }, syncToken.Token).Wait(timeout, syncToken.Token))
            {
                return (null, Constants.ErrTimedOut);
            }

            // An error takes precedence; the command array is null whenever an error is returned.
            if (error != null)
            {
                return (null, error);
            }

            return (commandList.ToArray(), null);
        }
    }
}

/*
 * Connects the agent to a gateway over gRPC, receives a stream of commands and hands each to a
 * per-thing PLCClient, writing one Ack back for every command. Run loops: it opens a fresh
 * insecure channel, calls RunWithCancel, and after that returns or throws it waits two seconds and
 * reconnects, unless Stop has been called. RunWithCancel registers with type and agent metadata,
 * creates a client on a Thing command, and routes Property, Delete, Write and Action commands to
 * that client by thing id. New PLCClients publish their updates back through the gateway client of
 * the connection that created them.
 */
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace common_agent
{
    public class HubClient
    {
        public const string TypeKey = "type";
        public const string AgentKey = "agent";
        private readonly string _gateway;
        private readonly string _agent;
        /// <summary>
        /// PLCClients keyed by thing id; filled by Thing commands, emptied per thing by a Delete
        /// with an empty name, and kept across reconnects since Run never clears it.
        /// </summary>
        private readonly Dictionary<ulong, PLCClient> clients = new Dictionary<ulong, PLCClient>();
        /// <summary>
        /// Agent configuration; must contain the "type" key read when registering, and is handed to
        /// every PLCClient created.
        /// </summary>
        private readonly Dictionary<string, object> _clientConfig;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Source of the stop token, which Run checks only between connection attempts; it is not
        /// passed to the command stream.
        /// </summary>
        private readonly CancellationTokenSource _tokenSource;
        private readonly IPLCCreator _creator;
        private readonly ILogger _logger;

        public HubClient(string gateway, string agent, Dictionary<string, object> clientConfig, IPLCCreator creator)
        {
            _gateway = gateway;
            _agent = agent;
            _tokenSource = new CancellationTokenSource();
            _cancellationToken = _tokenSource.Token;
            _clientConfig = clientConfig;
            _creator = creator;
            _logger = AgentLogging.CreateLogger<HubClient>();
            _logger.LogInformation("Client for IoTHub created.");
        }

        /// <summary>
        /// Returns true only once Stop has been called; until then any end of a connection, normal
        /// or failed, leads to a new channel after two seconds.
        /// </summary>
        public async Task<bool> Run()
        {
            while (true)
            {
                var channel = new Channel(_gateway, ChannelCredentials.Insecure);
                var source = new CancellationTokenSource();
                var client = new Gateway.Gateway.GatewayClient(channel);

                try
                {
                    // A missing "type" config key throws inside RunWithCancel before its own try,
                    // so it is reported by this catch and retried like a lost connection.
                    await RunWithCancel(client, source.Token);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Error listening to configuration: {ex.Message}\r");
                    Console.Error.WriteLine($"                      Stacktrace: {ex.StackTrace.Replace("\n","\n\r")}\r");
                }

                // Cancels this attempt's token so its stream call is ended before the next channel
                // is made.
                source.Cancel();
                if (_cancellationToken.IsCancellationRequested) { return true; }
                Thread.Sleep(2000);
            }
        }

        public void Stop()
        {
            _tokenSource.Cancel();
        }

        /// <summary>
        /// Handles one connection: each received command yields exactly one Ack written on the same
        /// stream, with State 0 unless a case below changes it. Returns when the server ends the
        /// stream or an RpcException occurs, which is logged here rather than thrown to Run.
        /// </summary>
        private async Task<bool> RunWithCancel(Gateway.Gateway.GatewayClient client, CancellationToken ctsToken)
        {
            //Register this device for plc events
            var metadata = new Metadata();
            metadata.Add(TypeKey, _clientConfig[TypeKey].ToString());
            metadata.Add(AgentKey, _agent);

            try
            {
                using (var cmdStream = client.ReceiveCommand(metadata, cancellationToken: ctsToken))
                {
                    while (await cmdStream.ResponseStream.MoveNext(ctsToken))
                    {
                        var cmd = cmdStream.ResponseStream.Current;
                        _logger.LogInformation("Receive command: {0}", cmd.DataCase);

                        var state = new Ack
                        {
                            State = 0,
                            Agent = _agent
                        };

                        try
                        {
                            switch (cmd.DataCase)
                            {
                                case Command.DataOneofCase.Thing:
                                    // The updater sends each update with the same registration
                                    // metadata and returns the response task; a Thing id that
                                    // already has a client is left as it is.
                                    HandleNewThing(cmd.Thing, update => client.SendUpdateAsync(update, metadata).ResponseAsync);
                                    break;
                                case Command.DataOneofCase.Property:
                                    var propertyClient = getClient(cmd.Property.Id.ThingId);
                                    if (propertyClient == null)
                                    {
                                        // State 3 is used for every command whose thing id has no
                                        // client.
                                        state.State = 3;
                                        state.Msg = $"thing '{cmd.Property.Id.ThingId}'not found";
                                    }
                                    else
                                    {
                                        propertyClient.HandleProperty(cmd.Property);
                                    }
                                    break;
                                case Command.DataOneofCase.Delete:
                                    var deleteClient = getClient(cmd.Delete.Id.ThingId);
                                    if (deleteClient == null)
                                    {
                                        state.State = 3;
                                        state.Msg = $"thing '{cmd.Delete.Id.ThingId}'not found";
                                    }
                                    else
                                    {
                                        // An empty property name deletes the whole thing: its
                                        // client is closed and dropped from the dictionary;
                                        // otherwise only the named property is removed.
                                        if (cmd.Delete.Id.Name.Length == 0)
                                        {
                                            deleteClient.Close();
                                            clients.Remove(cmd.Delete.Id.ThingId);
                                        }
                                        else
                                        {
                                            deleteClient.HandlePropertyDelete(cmd.Delete.Id.Name);
                                        }
                                    }
                                    break;
                                case Command.DataOneofCase.Write:
                                    var writeClient = getClient(cmd.Write.Id.ThingId);
                                    if (writeClient == null)
                                    {
                                        state.State = 3;
                                        state.Msg = $"thing '{cmd.Write.Id.ThingId}'not found";
                                    }
                                    else
                                    {
                                        writeClient.HandleWrite(cmd.Write);
                                    }
                                    break;
                                case Command.DataOneofCase.Action:
                                    var actionClient = getClient(cmd.Action.Id.ThingId);
                                    if (actionClient == null)
                                    {
                                        state.State = 3;
                                        state.Msg = $"thing '{cmd.Action.Id.ThingId}'not found";
                                    }
                                    else
                                    {
                                        // Action is the only handler awaited here, so it finishes
                                        // or throws before its Ack is written.
                                        await actionClient.HandleAction(cmd.Action);
                                    }
                                    break;
                                default:
                                    // Any other data case, including an unset oneof, is
                                    // acknowledged with State 99.
                                    state.State = 99;
                                    state.Msg = $"Unknown command {cmd.DataCase} received.";
                                    break;
                            }
                        }
                        catch (RpcException) { throw; }
                        catch (Exception ex)
                        {
                            // Transport errors are rethrown just above to end the connection; any
                            // other handler failure becomes State 2 with its message, and the loop
                            // goes on to the next command.
                            state.State = 2;
                            state.Msg = ex.Message;
                        }

                        await cmdStream.RequestStream.WriteAsync(state); 
                    }
                }
            }
            catch (RpcException ex)
            {
                Console.Error.WriteLine($"Catch rcp exception: {ex.Message}\r");
                Console.Error.WriteLine($"    Inner exception: {ex.InnerException?.Message}\r");
                Console.Error.WriteLine($"         Stacktrace: {ex.StackTrace.Replace("\n", "\r\n")}\r");
            }
            return true;
        }

        /// <summary>
        /// Creates a client only for an unknown thing id; repeated Thing commands for the same id
        /// change nothing, so the first updater stays in use.
        /// </summary>
        private void HandleNewThing(Gateway.Thing thingData, PublishUpdate updater)
        {
            var key = thingData.Id.ThingId;
            if (!clients.TryGetValue(thingData.Id.ThingId, out var client))
            {
                _logger.LogInformation("Create PLCClient for thing");
                client = new PLCClient(key, updater, _clientConfig, _creator);
                clients[key] = client;
            }
        }

        /// <summary>
        /// Returns null for an unknown id, which every caller turns into State 3.
        /// </summary>
        private PLCClient getClient(ulong id)
        {
            return clients.ContainsKey(id)?clients[id]:null;
        }
    }
}

/*
 * Keeps one thing's property items and configuration, and drives a connector built by the creator.
 * The connect action creates and connects a connector, then subscribes every stored property; the
 * disconnect action closes and drops it. Writes, property changes and configuration changes reach
 * the connector only when one exists, and their results go out as updates through the publisher
 * delegate. Properties and configuration outlive each connector, so every reconnect replays them.
 */
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Action = Gateway.Action;
using Property = Gateway.Property;
using Write = Gateway.Write;

namespace common_agent
{
    public class PLCClient
    {
        /// <summary>
        /// Thing key handed to the creator and used as the thing id in updates from writes and
        /// configuration; action updates use the action's own ThingId instead.
        /// </summary>
        private readonly ulong _id;

        /// <summary>
        /// Null until the first connect and again after Close, which is why every use checks for
        /// null: properties and writes can arrive while disconnected.
        /// </summary>
        private IPLCConnector _client;

        private readonly PublishUpdate _updater;

        /// <summary>
        /// Private copy of the constructor configuration, updated key by key in ReadConfig and
        /// handed to the creator each time a connector is built.
        /// </summary>
        private readonly Dictionary<string, object> _clientConfiguration;

        /// <summary>
        /// Items keyed by property name; kept across reconnects and resubscribed in full after each
        /// successful Connect.
        /// </summary>
        private readonly Dictionary<string, PlcItem> _properties;

        private readonly IPLCCreator _creator;

        private readonly ILogger _logger;

        private static readonly DateTime UnixEpoch =
            new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, truncated by the cast; for example, 1.5 seconds past
        /// the epoch gives 1500.
        /// </summary>
        public static long GetCurrentUnixTimestampMillis()
        {
            return (long) (DateTime.UtcNow - UnixEpoch).TotalMilliseconds;
        }

        public PLCClient(ulong thingDataKey, PublishUpdate publisher, IDictionary<string, object> config,
            IPLCCreator creator)
        {
            _creator = creator;
            _id = thingDataKey;
            _updater = publisher;
            // Copying lets ReadConfig change entries without touching the caller's dictionary.
            _clientConfiguration = new Dictionary<string, object>(config);
            _properties = new Dictionary<string, PlcItem>();
            _logger = AgentLogging.CreateLogger<PLCClient>();
            _logger.LogInformation("PLCClient created");
        }

        public void Close()
        {
            // Dropping the reference makes the next Connect build a fresh connector from the
            // current configuration.
            _client?.Close();
            _client = null;
        }

        public void HandleWrite(Write writeCommand)
        {
            // Writes to names never registered through HandleProperty are dropped with nothing
            // published.
            if (!_properties.TryGetValue(writeCommand.Id.Name, out var v))
            {
                return;
            }

            if (_client == null)
            {
                _updater(ProtoUtils.StateUpdate(_id, ThingStateDefs.WithErrorStateValue,
                    $"write request error, property: '{v.Name}', error: 'not connected'"));
                return;
            }

            // On failure the with_error state carries the connector's own message.
            if (!_client.Write(v, writeCommand.Value, out var error))
            {
                _updater(ProtoUtils.StateUpdate(_id, ThingStateDefs.WithErrorStateValue,
                    $"write request error, property: '{v.Name}', error: '{error}'"));
            }

            // Published whether the write succeeded or not, echoing the requested value.
            _updater(ProtoUtils.DeltaWrite(_id, writeCommand.Id.Name, writeCommand.Value));
        }

        public async Task HandleAction(Action action)
        {
            Gateway.Update update;
            // Each branch must assign update before the publish at the end; only the default case
            // returns early, when the connector handled the action.
            switch (action.Id.Name)
            {
                case ActionDefs.ConnectId:
                    string errorMessage;
                    try
                    {
                        // Connect(true) closes any existing connector first, so a repeated connect
                        // rebuilds it; a thrown exception is treated the same as a returned
                        // message.
                        errorMessage = await Connect(true);
                    }
                    catch (Exception e)
                    {
                        errorMessage = e.Message;
                    }

                    // Connect returns an empty string on success and an error message otherwise,
                    // so length zero selects the connected state and a Success receipt.
                    if (errorMessage.Length == 0)
                    {
                        _logger.LogInformation("Connected to PLC");
                        update = ProtoUtils.StateUpdate(action.Id.ThingId, ThingStateDefs.ConnectedStateValue);
                        ProtoUtils.AppendReceipt(update, action.ActionId, action.Parameter,
                            Gateway.ActionResponse.Types.ResponseStatus.Success);
                    }
                    else
                    {
                        update = ProtoUtils.StateUpdate(action.Id.ThingId, ThingStateDefs.ErrorStateValue,
                            errorMessage);
                        ProtoUtils.AppendReceipt(update, action.ActionId, action.Parameter,
                            Gateway.ActionResponse.Types.ResponseStatus.Error);
                    }

                    break;
                case ActionDefs.DisconnectId:
                    Close();
                    _logger.LogInformation("Disconnected from PLC");
                    update = ProtoUtils.StateUpdate(action.Id.ThingId, ThingStateDefs.DisconnectedStateValue);
                    ProtoUtils.AppendReceipt(update, action.ActionId, action.Parameter,
                        Gateway.ActionResponse.Types.ResponseStatus.Success);
                    break;
                default:
                    // Unknown actions go to the connector first, when there is one; if it handles
                    // one, this method publishes nothing for it.
                    if (_client != null && _client.Action(action))
                    {
                        return;
                    }

                    // Actions the connector rejects, or that come with no connector, get a None
                    // receipt with a with_error state.
                    update = ProtoUtils.StateUpdate(action.Id.ThingId,
                        ThingStateDefs.WithErrorStateValue, $"unknown action {action.Id.Name} scheduled");
                    ProtoUtils.AppendReceipt(update, action.ActionId, action.Parameter,
                        Gateway.ActionResponse.Types.ResponseStatus.None);
                    break;
            }

            // Publish failures are logged, not rethrown, so the task this method returns does not
            // fault because of them.
            try
            {
                await _updater(update);
            }
            catch (Exception e)
            {
                _logger.LogError("Error update action response: {0}", e);
            }
        }

        public void HandleProperty(Property property)
        {
            _logger.LogInformation("Handle property: " + property.Id.Name);
            // The reserved configuration and state names are never stored as items; configuration
            // is applied synchronously by blocking on ReadConfig.
            switch (property.Id.Name)
            {
                case PropertyDefs.ConfigId:
                    ReadConfig(property.Value).Wait();
                    return;
                case PropertyDefs.StateId:
                    return;
            }

            if (_properties.TryGetValue(property.Id.Name, out var v))
            {
                // The same name with the same type needs nothing; a changed type unsubscribes the
                // old item before the new one replaces it.
                if ((int) v.Type == property.Type)
                {
                    return;
                }

                HandlePropertyDelete(property.Id.Name);
            }

            // For example, a type of 9 becomes DataTypeString.
            var item = new PlcItem(property.Id.Name, (DataTypes)property.Type);
            _properties[property.Id.Name] = item;
            // With no connector the item is only stored, and Connect subscribes it later.
            _client?.Subscribe(item);
        }

        public void HandlePropertyDelete(string name)
        {
            _properties.Remove(name);
            // Unsubscribe is sent even when the name was not stored.
            _client?.Unsubscribe(name);
        }

        private async Task ReadConfig(Value config)
        {
            // Non-struct values are ignored and leave the configuration unchanged.
            if (config.KindCase != Value.KindOneofCase.StructValue)
            {
                return;
            }

            var fields = config.StructValue.Fields;
            _logger.LogInformation("Read configuration");
            foreach (var (key, value) in fields)
            {
                // Remove then Add overwrites existing keys; the stored values are the protobuf
                // Value objects themselves, not unwrapped.
                if (_clientConfiguration.ContainsKey(key))
                {
                    _clientConfiguration.Remove(key);
                }

                _clientConfiguration.Add(key, value);
            }

            // Only a live connection is rebuilt; otherwise the new settings apply on the next
            // connect. A failed rebuild is published as the error state, as a failed connect is.
            if (_client != null && _client.IsConnected())
            {
                var errorMessage = await Connect(true);
                if (errorMessage.Length != 0)
                {
                    await _updater(ProtoUtils.StateUpdate(_id, ThingStateDefs.ErrorStateValue, errorMessage));
                }
            }
        }

        private async Task<string> Connect(bool reconnect)
        {
            // Both callers in this class pass true, so any current connector is discarded and the
            // new one sees the latest configuration.
            if (reconnect)
            {
                Close();
            }

            if (_client == null)
            {
                // This call sits outside the try below, so an exception from the creator
                // propagates to the caller rather than becoming the returned message.
                _client = _creator.CreateConnector(_id, _clientConfiguration, _updater);
                _logger.LogInformation("Connector created");
            }

            try
            {
                var success = await _client.Connect();

                if (success)
                {
                    _logger.LogInformation("Connector connected");

                    // Subscriptions are sent only after a successful connect, replaying every
                    // stored property.
                    foreach (var (propName, prop) in _properties)
                    {
                        _logger.LogInformation("Subscribe to {0}", propName);
                        _client.Subscribe(prop);
                    }
                }
                else
                    return "Connecting failed, look for agent log for the reasons.";
            }
            catch (Exception e)
            {
                // Exceptions from connecting are written to standard error and returned as the
                // message, so callers see failure text rather than a throw.
                Console.Error.WriteLine("PLCCLient - Catch exception: {0}\r", e.Message);
                Console.Error.WriteLine("PLCCLient - Stacktrace: {0}\r", e.StackTrace.Replace("\n", "\n\r"));
                return e.Message;
            }

            // An empty string means success to both callers.
            return "";
        }
    }
}

/*
 * Packs values and commands into gateway protobuf messages. Each value delta wraps an
 * Api.ValueUpdated, with a timestamp given by the caller or taken from Utils.UnixMilliEpoch,
 * serialized to bytes as the Delta's Value. UpdateBuilder appends deltas into one Update, while
 * MultiDeltaBuilder and MultiCommandBuilder gather ready-made deltas or command requests into
 * arrays. SingleDeltaBuilder and SingleCommandBuilder build one message per call.
 */
using System.Collections.Generic;
using Gateway;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

namespace common_agent
{
    public class UpdateBuilder
    {
        /// <summary>
        /// One Update shared by every call; Get hands out this same object, so deltas added after
        /// Get also appear in the Update already returned.
        /// </summary>
        private Update _update;

        public UpdateBuilder()
        {
            _update = new Update();
        }

        public void AddTimedDelta(ulong id, string name, long timestamp, Delta.Types.DeltaType type, Value value)
        {
            var valueUpdated = new Api.ValueUpdated {Timestamp = timestamp, Value = value};
            // The value travels as the serialized bytes of ValueUpdated rather than as a Value
            // field, so reading it back means parsing those bytes as Api.ValueUpdated.
            var payload = valueUpdated.ToByteString();
            
            _update.Deltas.Add(new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id, 
                    Name = name
                },
                Type = type,
                Value = payload
            });
        }

        public void AddDelta(ulong id, string name, Delta.Types.DeltaType type, Value value)
        {
            // Same as AddTimedDelta except that the timestamp is the time of this call.
            var valueUpdated = new Api.ValueUpdated {Timestamp = Utils.UnixMilliEpoch(), Value = value};
            var payload = valueUpdated.ToByteString();

            _update.Deltas.Add(new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                },
                Type = type,
                Value = payload
            });
        }
        
        public void AddSingleDelta(Delta delta)
        {
            // Adds the delta as given, without rebuilding its payload or checking its id.
            _update.Deltas.Add(delta);
        }

        public void AddMultiDelta(Delta[] deltas)
        {
            // Appends in array order, after any deltas added earlier.
            foreach (var delta in deltas)
            {
                _update.Deltas.Add(delta);
            }
        }

        public int Count()
        {
            return _update.Deltas.Count;
        }

        public Update Get()
        {
            return _update;
        }
    }

    public static class SingleDeltaBuilder
    {
        public static Delta CreateTimedDelta(ulong id, string name, long timestamp, Delta.Types.DeltaType type, Value value)
        {
            var valueUpdated = new Api.ValueUpdated {Timestamp = timestamp, Value = value};
            var payload = valueUpdated.ToByteString();

            return new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id, 
                    Name = name
                },
                Type = type,
                Value = payload
            };
        }
        
        public static Delta CreateDelta(ulong id, string name, Delta.Types.DeltaType type, Value value)
        {
            var valueUpdated = new Api.ValueUpdated {Timestamp = Utils.UnixMilliEpoch(), Value = value};
            var payload = valueUpdated.ToByteString();

            return new Delta
            {
                Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                },
                Type = type,
                Value = payload
            };
        }        
    }

    public class MultiDeltaBuilder
    {
        private readonly List<Delta> _deltas;
        
        public MultiDeltaBuilder()
        {
            _deltas = new List<Delta>();
        }

        public void AddDelta(Delta delta)
        {
            _deltas.Add(delta);
        }

        public int Count()
        {
            return _deltas.Count;
        }

        public Delta[] Get()
        {
            // Returns a new array on each call, but the Delta objects in it are the same ones the
            // builder holds.
            return _deltas.ToArray();
        }
    }

    public static class SingleCommandBuilder
    {
        public static CommandRequest CreateCommand(ulong id, string name, CommandRequest.Types.CommandType type, Struct value)
        {
            var command = new CommandRequest()
            {
                Type = type
            };

            // An id of 0 leaves Id unset, so the name is then dropped as well.
            if (id != 0)
            {
                command.Id = new Api.ID
                {
                    ThingId = id,
                    Name = name
                };
            }

            // A null value leaves Payload empty; otherwise the Struct is serialized to bytes.
            if (value != null)
            {
                // case: config, action
                command.Payload = value.ToByteString();
            }
            
            return command;
        }
    }    
    public class MultiCommandBuilder
    {
        private readonly List<CommandRequest> _requests;

        public MultiCommandBuilder()
        {
            _requests = new List<CommandRequest>();
        }

        public void AddCommand(CommandRequest request)
        {
            _requests.Add(request);
        }
        
        public int Count()
        {
            return _requests.Count;
        }
        
        public CommandRequest[] Get()
        {
            // Like MultiDeltaBuilder.Get, a fresh array over the same CommandRequest objects.
            return _requests.ToArray();
        }
    }    
}

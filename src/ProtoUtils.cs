/*
 * Builds gateway Update messages for one thing: each carries the thing id, a millisecond Unix
 * timestamp from the UTC clock, and Change or Write deltas. StateUpdate and DeltaWrite build on
 * DeltaSingle, and AppendReceipt attaches an action result to an update already built.
 */
using Gateway;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;

namespace common_agent
{
    public static class ProtoUtils
    {
        static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static Update StateUpdate(ulong thingId, string status, string message)
        {
            // The state travels as a struct with status and message fields under the "_state"
            // property, like any other single-property change.
            var statusValue = new Struct();
            statusValue.Fields.Add("status", Value.ForString(status));
            statusValue.Fields.Add("message", Value.ForString(message));
            var value = Value.ForStruct(statusValue);

            return DeltaSingle(thingId, "_state", value);
        }

        public static Update DeltaSingle(ulong thingId, string property, Value value)
        {
            // Whole milliseconds since the Unix epoch, truncated by the cast: 1.5005 seconds after
            // it gives 1500.
            var result = new Update
            {
                Device = thingId,
                Timestamp = (long)(DateTime.UtcNow - UnixEpoch).TotalMilliseconds
            };

            result.Deltas.Add(new Delta
            {
                Type = Delta.Types.DeltaType.Change,
                Resource = property,
                Value = value
            });

            return result;
        }

        public static Update DeltaMulti(ulong thingId, Dictionary<string, Value> values)
        {
            var result = new Update
            {
                Device = thingId,
                Timestamp = (long)(DateTime.UtcNow - UnixEpoch).TotalMilliseconds
            };

            // One Change delta per entry; an empty dictionary yields an update with no deltas.
            foreach (var (property, value) in values)
            {
                result.Deltas.Add(new Delta
                {
                    Type = Delta.Types.DeltaType.Change,
                    Resource = property,
                    Value = value
                });
            }
            return result;
        }

        public static Update DeltaWrite(ulong thingId, string property, Value value)
        {
            var result = DeltaSingle(thingId, property, value);
            // Index 0 exists because DeltaSingle adds exactly one delta; only its type is switched
            // to Write.
            result.Deltas[0].Type = Delta.Types.DeltaType.Write;

            return result;
        }

        public static void AppendReceipt(Update u, ulong actionId, Value result, ActionResponse.Types.ResponseStatus status)
        {
            // Overwrites any earlier ActionResponse on the update; a null result is replaced by an
            // empty Value.
            u.ActionResponse = new ActionResponse
            {
                Id = actionId,
                Output = result ?? new Value(),
                Status = status
            };
        }
    }
}

using Api;
using common_agent;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace common_agent.Tests
{
    public class MessageTests
    {
        [Fact]
        public void DeltaPayloadIsAValueUpdated()
        {
            var deltas = new MultiDeltaBuilder();
            deltas.AddDelta(SingleDeltaBuilder.CreateTimedDelta(7, "speed", 1000, Delta.Types.DeltaType.Change, Value.ForNumber(3)));
            var builder = new UpdateBuilder();
            builder.AddMultiDelta(deltas.Get());
            builder.AddDelta(7, "mode", Delta.Types.DeltaType.Write, Value.ForString("auto"));

            var update = builder.Get();

            Assert.Equal(2, update.Deltas.Count);
            Assert.Equal(new ID {ThingId = 7, Name = "speed"}, update.Deltas[0].Id);
            var first = ValueUpdated.Parser.ParseFrom(update.Deltas[0].Value);
            Assert.Equal(1000, first.Timestamp);
            Assert.Equal(3, first.Value.NumberValue);
            var second = ValueUpdated.Parser.ParseFrom(update.Deltas[1].Value);
            Assert.Equal(Delta.Types.DeltaType.Write, update.Deltas[1].Type);
            Assert.Equal("auto", second.Value.StringValue);
            Assert.True(second.Timestamp > 1600000000000);
        }

        [Fact]
        public void CommandCarriesIdAndStructPayload()
        {
            var value = new Struct {Fields = {["rate"] = Value.ForNumber(5)}};

            var command = SingleCommandBuilder.CreateCommand(3, "cfg", CommandRequest.Types.CommandType.Config, value);
            var empty = SingleCommandBuilder.CreateCommand(0, "cfg", CommandRequest.Types.CommandType.Action, null);

            Assert.Equal(3ul, command.Id.ThingId);
            Assert.Equal(value, Struct.Parser.ParseFrom(command.Payload));
            Assert.Null(empty.Id);
            Assert.True(empty.Payload.IsEmpty);
        }
    }
}

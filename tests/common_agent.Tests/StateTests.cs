using common_agent;
using Xunit;

namespace common_agent.Tests
{
    public class StateTests
    {
        [Fact]
        public void CacheReplacesOnSaveAndReportsMissingKeys()
        {
            var cache = new BaseCache<ulong, string>();
            Assert.Null(cache.Save(1, "a"));
            Assert.Null(cache.Save(1, "b"));

            Assert.Equal(("b", null), cache.Get(1));
            Assert.Single(cache.All());
            Assert.Null(cache.Delete(1));
            Assert.Same(Constants.ErrNotFound, cache.Get(1).Item2);
            Assert.Same(Constants.ErrNotFound, cache.Delete(1));
        }

        [Fact]
        public void ErrorsAreJoinedIntoOneMessage()
        {
            var multi = new MultiError();
            Assert.Equal("", multi.FullMessage());
            multi.Append(new Errors("a"));
            multi.Append(new Errors("b"));
            var notifications = new ErrorNotifications();
            Assert.Null(notifications.Error());
            notifications.Save("plc", new Errors("old"));
            notifications.Save("plc", new Errors("down"));

            Assert.Equal("Errors (2):\n\t1: a\n\t2: b", multi.FullMessage());
            Assert.Equal("Errors (1):\n\t(1) plc: down", notifications.Error().Message);
        }

        [Fact]
        public void DataTypeNamesRoundTrip()
        {
            foreach (DataTypes type in System.Enum.GetValues(typeof(DataTypes)))
            {
                Assert.Equal((type, null), Utils.DataTypeFromString(Utils.DataTypeToString(type)));
            }

            Assert.Equal((DataTypes.DataTypeNil, Constants.ErrUnknownDataType), Utils.DataTypeFromString("Int8"));
            Assert.Equal(4, Utils.DataTypeBytesLength(DataTypes.DataTypeFloat32));
            Assert.Equal(0, Utils.DataTypeBytesLength(DataTypes.DataTypeString));
            Assert.True(Utils.UnixMilli() > 1600000000000);
        }
    }
}

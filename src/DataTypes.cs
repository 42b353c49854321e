/*
 * Value types of PLC items. PLCClient casts a property's integer type to this enum by position, so
 * DataTypeNil is zero and the order of members matters.
 */
namespace common_agent
{
    public enum DataTypes {
        DataTypeNil,
        DataTypeInt8,
        DataTypeInt16,
        DataTypeInt32,
        DataTypeInt64,
        DataTypeUInt8,
        DataTypeUInt16,
        DataTypeUInt32,
        DataTypeUInt64,
        DataTypeString,
        DataTypeBoolean,
        DataTypeFloat32,
        DataTypeFloat64,
        DataTypeArray,
        DataTypeObject
    }
}

/*
 * Immutable pairing of a PLC item name with its data type, set once in the constructor.
 */
using System;

namespace common_agent
{
    public sealed class PlcItem
    {
        public string Name { get; }
        public DataTypes Type { get; }

        public PlcItem(string name, DataTypes dataType)
        {
            Name = name;
            this.Type = dataType;
        }
    }
}

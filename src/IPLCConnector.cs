/*
 * Contract for a PLC-specific connector that PLCClient drives: connect and close, subscribe or
 * unsubscribe items, write values, and report through Action whether it handled an action.
 */
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using Action = Gateway.Action;

namespace common_agent
{
    public interface IPLCConnector
    {
        Task<bool> Connect();

        void Close();
        
        bool IsConnected();

        void Subscribe(PlcItem item);

        void Unsubscribe(string propertyName);

        bool Write(PlcItem plcItem, Value value, out string err);

        bool Action(Action action);
    }
}

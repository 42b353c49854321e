using System;
using System.Threading;
using Api;
using Gateway;
using Google.Protobuf.WellKnownTypes;
using ValueTuple = System.ValueTuple;

namespace common_agent
{
    /// <summary>
    /// Per-device contract for connection control, properties, configuration and queued actions.
    /// </summary>
    public interface IBaseDevice: IDisposable
    {
        Errors InitDevice(CancellationToken ctx, IService sender);

        UInt64 ThingId();

        /// <summary>
        /// The bool in the returned tuple reports the outcome alongside any error.
        /// </summary>
        ValueTuple<bool, Errors> UpdateAttributes(Struct attrs);

        Errors Connect();

        bool IsConnected();

        Errors Disconnect();

        void EnableAutoReconnect(bool value);

        bool AutoReconnect();

        ValueTuple<Property, Errors> FindProperty(String name);

        ValueTuple<bool, Errors> SaveProperty(Property property);

        Errors WriteProperty(Write write);

        Errors DeleteProperty(String name);

        /// <summary>
        /// Returns per-key flags for the saved configuration along with any error.
        /// </summary>
        ValueTuple<System.Collections.Generic.Dictionary<string, bool>, Errors> SaveConfiguration(Config config);
        
        ValueTuple<Struct, Errors> ConfigurationValue();

        /// <summary>
        /// Actions queued for the device, kept in arrival order.
        /// </summary>
        System.Collections.Generic.Queue<Gateway.Action> AllPendingActions();

        void AddPendingAction(Gateway.Action action);
    }
}

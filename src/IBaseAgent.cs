using System.Threading;
using Api;
using Gateway;
using Attribute = Gateway.Attribute;

namespace common_agent
{
    /// <summary>
    /// Contract an agent implements to receive gateway messages, each handler returning an error or
    /// null.
    /// </summary>
    public interface IBaseAgent
    {
        /// <summary>
        /// Receives the cancellation token and the service used to send messages back to the
        /// gateway.
        /// </summary>
        Errors Initialize(CancellationToken ctx, IService service);
        
        Errors HandleThing(Thing thing);
        
        Errors HandleConfiguration(Config config);
        
        Errors HandleProperty(Property property);
        
        Errors HandleDelete(Delete delete);
        
        Errors HandleWrite(Write write);
        
        Errors HandleMultipleWrite(Writes writes);
        
        Errors HandleAction(Action action);
        
        Errors HandleComState(ComState state);

        Errors Close();
    }
}

using System.Threading.Tasks;
using Api;
using Gateway;
using ValueTuple = System.ValueTuple;
using System;

namespace common_agent
{
    /// <summary>
    /// Outbound messages from an agent to the gateway.
    /// </summary>
    public interface IService
    {
        IWaitToken UpdateValue(Update update);
        
        IWaitToken ResponseToAction(ActionResponse response);
        
        IWaitToken TriggerEvent(Trigger trigger);
        
        /// <summary>
        /// Blocks until the command stream finishes and returns the collected commands or an error.
        /// </summary>
        ValueTuple<AgentCommand[], Errors> SynchronousRequestCommand(CommandRequest request, TimeSpan timeout);
        
        IWaitToken ASynchronousRequestCommand(CommandRequest request);
    }
    
    /// <summary>
    /// Handle for a call already sent; Wait gives its Ack, or an error Ack on timeout.
    /// </summary>
    public interface IWaitToken
    {
        Task<Ack> Wait(TimeSpan timeout);
    }
}

using System.Threading;

namespace common_agent
{
    /// <summary>
    /// Drives an agent until the given cancellation source is cancelled.
    /// </summary>
    public interface IRunnable
    {
        void Run(IBaseAgent agent, CancellationTokenSource ctx);
    }
}

using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Api;

namespace common_agent
{
    /// <summary>
    /// One-shot completion handle for a single gateway call, carrying the Ack the caller gets from
    /// Wait.
    /// </summary>
    public class Token : IWaitToken
    {
        private Channel<bool> _completed;

        private readonly CancellationTokenSource _ctx;
        private Ack _ack;
        private int _done;

        public Token(CancellationToken grpcContext)
        {
            // Linked to the gRPC context so a cancelled connection also ends any pending wait
            // delay.
            _ctx = CancellationTokenSource.CreateLinkedTokenSource(new[] {grpcContext});
            _ack = new Ack();
            // Capacity one is enough because Done writes at most once before completing the
            // writer.
            _completed = Channel.CreateBounded<bool>(1);
        }

        public async Task<Ack> Wait(TimeSpan timeout)
        {
            Task<bool> task = IsComplete();
            // When the delay wins, the token is marked timed out with an error Ack, unless a
            // result came first; either way the Ack is read once Done has set it.
            if (await Task.WhenAny(task, Task.Delay(timeout, _ctx.Token)) != task)
            {
                Done(null, Constants.ErrTimedOut);
                await task;
            }

            return _ack;
        }

        public async void Done(Ack ack, Exception error)
        {
            // Only the first call goes on, even when two come at once, so the first result stands.
            if (Interlocked.Exchange(ref _done, 1) == 1) return;

            if (error != null)
            {
                _ack.Msg = error.Message;
                // An error must never read as success: a missing, Success or Unknown status is
                // forced to Error, while a more specific failure status is kept.
                if (ack == null || ack.Status == ResponseStatus.Success || ack.Status == ResponseStatus.Unknown)
                {
                    _ack.Status = ResponseStatus.Error;
                }
                else
                {
                    _ack.Status = ack.Status;
                }
            }
            else if (ack != null)
            {
                _ack = ack;
            }

            await _completed.Writer.WriteAsync(true);
            _completed.Writer.Complete();
            // Cancelling releases a pending Wait delay.
            _ctx.Cancel();
        }

        private async Task<bool> IsComplete()
        {
            return await _completed.Reader.ReadAsync();
        }
    }
}

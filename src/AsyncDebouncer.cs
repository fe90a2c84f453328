/*
 * Delays a callback and restarts the delay on every call, so a burst of RunAsync calls ends in one
 * callback with the last call's arguments.
 */
using DepthTransformer.WindowHelper;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DepthTransformer
{
    internal class AsyncDebouncer : IDisposable
    {
        private readonly TimeSpan _delay;
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly Func<IntPtr, long, long, Task> _callback;

        public AsyncDebouncer(TimeSpan delay, Func<IntPtr, long, long, Task> callback)
        {
            _delay = delay;
            _callback = callback ?? throw new ArgumentNullException(nameof(callback));
        }
        public async void RunAsync(IntPtr hwnd, long idObject, long idChild)
        {
            // Cancelling the older token makes its pending delay throw, so with a 200 ms delay,
            // calls at 0 and 150 ms run the callback once, near 350 ms.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();

            try
            {
                await Task.Delay(_delay, _cts.Token);
                await _callback(hwnd, idObject, idChild);
            }
            catch (TaskCanceledException ex)
            {
                NLogService.WriteLine($"AsyncDebouncer:{ex.Message}");
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _cts.Dispose();
        }
    }
}

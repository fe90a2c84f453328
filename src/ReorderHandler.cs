using System;
using System.Threading.Tasks;

namespace DepthTransformer
{
    /// <summary>
    /// Runs an action once the desktop's z-order has settled: each Start restarts a short wait,
    /// after which an armed handler runs the action once and disarms. Start, Reset and the action
    /// run on one thread, as AsyncDebouncer expects.
    /// </summary>
    internal class ReorderHandler : IDisposable
    {
        private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(300);
        private readonly Action _action;
        private readonly AsyncDebouncer _debouncer;
        private bool _armed;

        public ReorderHandler(Action action)
        {
            _action = action;
            _debouncer = new AsyncDebouncer(Delay, (hwnd, idObject, idChild) =>
            {
                if (_armed)
                {
                    _armed = false;
                    _action();
                }
                return Task.CompletedTask;
            });
        }

        public void EnableReorderCheck()
        {
            _armed = true;
        }

        public void Start()
        {
            _debouncer.RunAsync(IntPtr.Zero, 0, 0);
        }

        /// <summary>
        /// Disarms, so a wait still running ends without running the action.
        /// </summary>
        public void Reset()
        {
            _armed = false;
        }

        public void Dispose()
        {
            _debouncer.Dispose();
        }
    }
}

using System;

namespace DepthTransformer.EventBus
{
    /// <summary>
    /// Carries messages from the capture pipeline to the window that listens. Handlers run on the
    /// thread that publishes.
    /// </summary>
    public class LocalEventPublisher
    {
        public event EventHandler<LocalEventArgs> MsgEventHandler;

        public void Publish(string key, int value)
        {
            MsgEventHandler?.Invoke(this, new LocalEventArgs(key, value));
        }
    }
}

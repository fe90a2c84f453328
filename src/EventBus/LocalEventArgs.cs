using System;

namespace DepthTransformer.EventBus
{
    /// <summary>
    /// One message on the local event bus: what happened (key) and its value.
    /// </summary>
    public class LocalEventArgs : EventArgs
    {
        public LocalEventArgs(string key, int value)
        {
            this.key = key;
            this.value = value;
        }

        public string key { get; }

        public int value { get; }
    }
}

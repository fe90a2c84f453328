using System.Collections.Generic;
using DepthTransformer.EventBus;
using Xunit;

namespace DepthTransformer.Tests
{
    public class EventBusTests
    {
        /// <summary>
        /// The capture pipeline's mode change and start failure reach the overlay's handler with
        /// their key and value; once the handler is removed, as ExecuteClose does, nothing reaches it.
        /// </summary>
        [Fact]
        public void PublishedEventsReachTheSubscribedHandlerUntilItIsRemoved()
        {
            var heard = new List<(string, int)>();
            var publisher = new LocalEventPublisher();
            void Handler(object sender, LocalEventArgs e) => heard.Add((e.key, e.value));
            publisher.MsgEventHandler += Handler;

            publisher.Publish("InterWaveStatusChanged", (int)LocalEnumeration.InterWaveType.InterWave_AI);
            publisher.Publish("StartInterWave_error", -1);
            Assert.Equal(new[] { ("InterWaveStatusChanged", 2), ("StartInterWave_error", -1) }, heard);

            publisher.MsgEventHandler -= Handler;
            publisher.Publish("InterWaveStatusChanged", (int)LocalEnumeration.InterWaveType.InterWave_SBS);
            publisher.Publish("StartInterWave_error", -1);
            Assert.Equal(2, heard.Count);
        }
    }
}

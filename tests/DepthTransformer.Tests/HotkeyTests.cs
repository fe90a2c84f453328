/*
 * Tests the ReorderHandler's arm, run and disarm cycle by waiting 800 ms after each Start. They
 * also cover LowLevelHotkey's rule of one key-and-modifier combination per id, and SettingsTools'
 * conversion between virtual keys and modifier flags. The handler tests count runs with
 * Interlocked, so the count stays exact whichever thread runs the action.
 */
using DepthTransformer.WindowHelper;

using System.Threading;
using System.Threading.Tasks;

using Xunit;

namespace DepthTransformer.Tests
{
    /// <summary>
    /// The hotkeys' bookkeeping, the modifier conversion of the WebSocket API, and the handler
    /// that pauses the conversion once the desktop's z-order has settled.
    /// </summary>
    public class HotkeyTests
    {
        [Fact]
        public async Task ReorderHandler_RunsActionOnceAfterStartWhenArmed()
        {
            int runs = 0;
            using (var handler = new ReorderHandler(() => Interlocked.Increment(ref runs)))
            {
                handler.EnableReorderCheck();
                handler.Start();
                // A second Start while armed still gives a single run within the 800 ms wait.
                handler.Start();
                await Task.Delay(800);
                Assert.Equal(1, runs);

                // Disarmed by the run.
                handler.Start();
                // No EnableReorderCheck came since the run, so this Start leaves the count at 1.
                await Task.Delay(800);
                Assert.Equal(1, runs);
            }
        }

        [Fact]
        public async Task ReorderHandler_DoesNotRunWhenResetOrNeverArmed()
        {
            int runs = 0;
            using (var handler = new ReorderHandler(() => Interlocked.Increment(ref runs)))
            {
                // Starting a handler that was never armed runs nothing.
                handler.Start();
                await Task.Delay(800);
                handler.EnableReorderCheck();
                handler.Start();
                // Reset right after arming and starting cancels the pending run, so the count is
                // still 0 after 800 ms.
                handler.Reset();
                await Task.Delay(800);
                Assert.Equal(0, runs);
            }
        }

        [Fact]
        public void LowLevelHotkey_KeepsOneCombinationPerId()
        {
            var hotkey = new LowLevelHotkey();
            Assert.True(hotkey.Register(104, 0x44, 2));
            Assert.True(hotkey.IsHotkeyRegistered(0x44, 2));
            // A lookup matches key and modifiers together, so the same key with modifiers 3 is not
            // found.
            Assert.False(hotkey.IsHotkeyRegistered(0x44, 3));
            // A combination held by id 104 can't be taken by id 105, and Register reports this
            // with false.
            Assert.False(hotkey.Register(105, 0x44, 2));

            // Registering the id again replaces its combination.
            Assert.True(hotkey.Register(104, 0x44, 1));
            Assert.False(hotkey.IsHotkeyRegistered(0x44, 2));

            // Unregistering by id frees whatever combination the id holds at that moment.
            hotkey.Unregister(104);
            Assert.False(hotkey.IsHotkeyRegistered(0x44, 1));
        }

        [Theory]
        [InlineData(0x12 /*VK_MENU*/, 1)]
        [InlineData(0x11 /*VK_CONTROL*/, 2)]
        public void ModifierConvertsBothWays(int virtualKey, int modifiers)
        {
            // Each case must round-trip: 0x12 maps to modifier 1 and back, and 0x11 maps to 2 and
            // back.
            Assert.Equal(modifiers, SettingsTools.GetModifierKeysFromVirtualKey(virtualKey));
            Assert.Equal(virtualKey, SettingsTools.GetVirtualKeyFromModifierKeys(modifiers));
        }
    }
}

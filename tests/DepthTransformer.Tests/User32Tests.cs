using System.Drawing;
using DepthTransformer.WindowHelper;
using Xunit;

namespace DepthTransformer.Tests
{
    public class User32Tests
    {
        /// <summary>
        /// A second screen right of a 1920-wide primary, so Right and Bottom differ from Width
        /// and Height.
        /// </summary>
        private static readonly Rectangle Screen = new Rectangle(1920, 0, 1920, 1080);

        [Theory]
        [InlineData(1921, 1, 3839, 1079, true)]
        [InlineData(1922, 0, 3840, 1080, false)]
        [InlineData(1920, 0, 3840, 1078, false)]
        public void CheckFullScreenAllowsOnePixelShort(int left, int top, int right, int bottom, bool expected)
        {
            var rect = new User32.RECT { Left = left, Top = top, Right = right, Bottom = bottom };
            Assert.Equal(expected, User32.checkFullScreen(rect, Screen));
        }
    }
}

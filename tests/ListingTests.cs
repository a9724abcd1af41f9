/*
 * Checks what a listing reports: the order and numbering of monitors, each monitor's type and
 * flags, the second screen's sizes, position and scales, and the current mode. Each test writes
 * its displays through StandIn.Displays and reads the list it returns. Some tests first change one
 * field of a display line with Replace to reach an edge case.
 */
using System.Linq;
using Windows.Foundation;
using Xunit;

namespace Quavilor.SecondScreen.Display.Tests
{
    public class ListingTests
    {
        [Fact]
        public void ListsTheMonitorsWithTheSecondScreenLast()
        {
            // The lines are given in reverse, yet the listing puts the laptop panel first and the
            // second screen last, numbered 1 to 3.
            var monitors = StandIn.Displays(StandIn.Tablet, StandIn.Monitor, StandIn.Laptop);

            Assert.Equal(new[] { 1, 2, 3 }, monitors.Select(m => m.MonitorNumber));
            Assert.Equal(new[] { "LaptopPanel", "DellMonitor", "SecondScreen" }, monitors.Select(m => m.MonitorName));
            Assert.Equal(new[] { DisplayDeviceType.Laptop, DisplayDeviceType.Monitor, DisplayDeviceType.Tablet }, monitors.Select(m => m.DeviceType).ToArray());
            Assert.All(monitors, m => Assert.Equal(DisplayMode.Extend, m.Mode));

            var second = monitors[2];
            Assert.True(second.IsSecondScreen && second.IsMiracast && second.IsOneUI511OrHigher && !second.IsInternal);
            Assert.Equal(new Size(2560, 1600), second.Resolution);
            // x 4480 is the laptop's 1920 plus the Monitor's 2560, the point given in the Tablet
            // line.
            Assert.Equal(new Point(4480, 0), second.Position);
            Assert.Equal(new Size(2560, 1600), second.RecommendedResolution);
            Assert.Equal(new[] { new Size(2560, 1600), new Size(1920, 1200), new Size(1920, 1080) }, second.Resolutions);
            // With the Tablet line ending in -2,0,4, the table runs from 100 to 250 in steps of
            // 25, and both the recommended and the current scale are 150.
            Assert.Equal(new[] { 100, 125, 150, 175, 200, 225, 250 }, second.Scales);
            Assert.Equal(150, second.RecommendedScale);
            Assert.Equal(150, second.Scale);
            Assert.Contains("#sam0f9c#", second.MonitorDevicePath);
            // A monitor that is not the second screen lists no resolutions but still has a scale
            // table.
            Assert.Empty(monitors[1].Resolutions);
            Assert.Equal(new[] { 100, 125, 150, 175 }, monitors[1].Scales);
            Assert.Equal(125, monitors[1].Scale);
        }

        [Fact]
        public void ReadsTheDisplayMode()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);
            Assert.Equal(DisplayMode.Extend, DisplayHelper.GetCurrentDisplayMode());
        }

        [Theory]
        [InlineData("S24F350", "miracast", DisplayDeviceType.Tablet)]
        [InlineData("LocalPC", "miracast", DisplayDeviceType.Vst)]
        [InlineData("Projector", "miracast", DisplayDeviceType.Tv)]
        [InlineData("SecondScreen", "hdmi", DisplayDeviceType.Monitor)]
        public void TellsTheDeviceTypeByNameAndConnection(string name, string technology, DisplayDeviceType type)
        {
            // Only the name and the connection vary, so the type the test expects follows from
            // those two alone.
            var monitor = StandIn.Displays(StandIn.Laptop, $"{name} {technology} 1 ABC0001 1920 1080 60 1920 0 0 1920x1080@60,1920x1080@30 1920x1080 0,0,0")[1];

            Assert.Equal(type, monitor.DeviceType);
            // Only Tablet and Vst count as second screens, and only Vst as a local PC.
            Assert.Equal(type == DisplayDeviceType.Tablet || type == DisplayDeviceType.Vst, monitor.IsSecondScreen);
            Assert.Equal(type == DisplayDeviceType.Vst, monitor.IsLocalPc);
        }

        [Fact]
        public void TellsAnOlderSecondScreenByItsProductCode()
        {
            // Changing 3361 to 3360 turns IsOneUI511OrHigher off.
            var second = StandIn.Displays(StandIn.Laptop, StandIn.Tablet.Replace(" 3361 ", " 3360 "))[1];

            Assert.False(second.IsOneUI511OrHigher);
        }

        [Theory]
        [InlineData("-2,5,4")]
        [InlineData("-2,-3,4")]
        public void FallsBackToTheRecommendedScaleOutsideTheRange(string offsets)
        {
            // Only the middle value changes, to 5 or -3, which lies outside -2 to 4. Both cases
            // give the recommended 150.
            var second = StandIn.Displays(StandIn.Laptop, StandIn.Tablet.Replace("-2,0,4", offsets))[1];

            Assert.Equal(150, second.RecommendedScale);
            Assert.Equal(150, second.Scale);
        }

        [Fact]
        public void ReportsNoScalesWhereTheScaleCannotBeRead()
        {
            // Removing the field together with its leading space leaves an empty table, and both
            // scales read 0.
            var second = StandIn.Displays(StandIn.Laptop, StandIn.Tablet.Replace(" -2,0,4", ""))[1];

            Assert.Empty(second.Scales);
            Assert.Equal(0, second.RecommendedScale);
            Assert.Equal(0, second.Scale);
        }
    }
}

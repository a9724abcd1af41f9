/*
 * Drives DisplayHelper through mode, resolution, ratio, rotation, position and scale changes over
 * displays written by StandIn, and reads each result back through a fresh listing. Each test first
 * calls StandIn.Displays, which resets the displays and lists them, so the helper's state is
 * filled before any change is asked for. The two registry tests build their own keys with Registry
 * and check where ScaleRegistry writes the DPI value for the second screen.
 */
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Windows.Foundation;
using Xunit;

namespace Quavilor.SecondScreen.Display.Tests
{
    public class ChangeTests
    {
        [Fact]
        public void ChangesTheDisplayModeAndReadsItBack()
        {
            // All three displays start in Extend, and their names are the expected lists below.
            StandIn.Displays(StandIn.Laptop, StandIn.Monitor, StandIn.Tablet);

            DisplayHelper.ChangeDisplayMode(DisplayMode.PcScreenOnly);
            Assert.Equal(DisplayMode.PcScreenOnly, DisplayHelper.GetCurrentDisplayMode());
            Assert.Equal(new[] { "LaptopPanel" }, DisplayHelper.GetDisplayMonitorSettings().Select(m => m.MonitorName));

            DisplayHelper.ChangeDisplayMode(DisplayMode.SecondScreenOnly);
            Assert.Equal(DisplayMode.SecondScreenOnly, DisplayHelper.GetCurrentDisplayMode());
            // SecondScreenOnly keeps both external displays and drops the internal panel.
            Assert.Equal(new[] { "DellMonitor", "SecondScreen" }, DisplayHelper.GetDisplayMonitorSettings().Select(m => m.MonitorName));

            DisplayHelper.ChangeDisplayMode(DisplayMode.Duplicate);
            var monitors = DisplayHelper.GetDisplayMonitorSettings();
            Assert.Equal(DisplayMode.Duplicate, DisplayHelper.GetCurrentDisplayMode());
            Assert.Equal(3, monitors.Count);
            // Duplicate puts all three displays on 2560 x 1440, the Monitor line's own size.
            Assert.All(monitors, m => Assert.Equal(new Size(2560, 1440), m.Resolution));

            DisplayHelper.ChangeDisplayMode(DisplayMode.Extend);
            monitors = DisplayHelper.GetDisplayMonitorSettings();
            Assert.Equal(DisplayMode.Extend, DisplayHelper.GetCurrentDisplayMode());
            // Back in Extend the Monitor sits at x 0 with the other two to its right, and the
            // second screen returns to its own 2560 x 1600.
            Assert.Equal(new[] { 2560.0, 0, 4480 }, monitors.Select(m => m.Position.X));
            Assert.Equal(new Size(2560, 1600), monitors[2].Resolution);
        }

        [Fact]
        public void DisconnectsTheSecondScreen()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Monitor, StandIn.Tablet);

            // From Extend, disconnecting removes only the second screen, and the other two stay in
            // Extend.
            DisplayHelper.DisconnectDisplay();

            Assert.Equal(new[] { "LaptopPanel", "DellMonitor" }, DisplayHelper.GetDisplayMonitorSettings().Select(m => m.MonitorName));
            Assert.Equal(DisplayMode.Extend, DisplayHelper.GetCurrentDisplayMode());
        }

        [Fact]
        public void DisconnectFromSecondScreenOnlyGoesToPcScreenOnly()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);
            DisplayHelper.ChangeDisplayMode(DisplayMode.SecondScreenOnly);
            DisplayHelper.GetCurrentDisplayMode();

            DisplayHelper.DisconnectDisplay();

            // With the second screen gone from SecondScreenOnly, only the laptop panel is left and
            // the mode reads PcScreenOnly.
            Assert.Equal(DisplayMode.PcScreenOnly, DisplayHelper.GetCurrentDisplayMode());
            Assert.Equal(new[] { "LaptopPanel" }, DisplayHelper.GetDisplayMonitorSettings().Select(m => m.MonitorName));
        }

        [Fact]
        public void ShowsTheSecondScreenOnlyAsThePrimaryDisplay()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Monitor, StandIn.Tablet);
            // Clearing the log means the hr line checked below can only come from this call.
            StandIn.ClearLog();

            DisplayHelper.DisplaySecondScreenOnly();

            // Logged polls for up to ten seconds, so the line may be written after the call
            // returns.
            Assert.True(StandIn.Logged("DisplaySecondScreenOnly hr = 0"));
            var second = Assert.Single(DisplayHelper.GetDisplayMonitorSettings());
            Assert.True(second.IsSecondScreen);
            Assert.Equal(new Point(0, 0), second.Position);
            Assert.Equal(DisplayMode.SecondScreenOnly, DisplayHelper.GetCurrentDisplayMode());
        }

        [Fact]
        public void ChangesTheResolutionOnlyToAnOfferedOne()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);

            DisplayHelper.ChangeResolution(new Size(1920, 1080));
            Assert.Equal(new Size(1920, 1080), StandIn.SecondScreen().Resolution);

            DisplayHelper.ChangeResolution(new Size(1280, 720));
            // 1280 x 720 is not among the offered 2560 x 1600, 1920 x 1200 and 1920 x 1080, so the
            // earlier 1920 x 1080 stays.
            Assert.Equal(new Size(1920, 1080), StandIn.SecondScreen().Resolution);
        }

        [Fact]
        public void Changes16to10RatioOnlyWhenNeededAndNotInDuplicate()
        {
            // The Replace sets the current size to 1920 x 1080 (16:9). The helper returns true and
            // moves to 1920 x 1200, the 16:10 size of the same width.
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet.Replace(" 2560 1600 60 ", " 1920 1080 60 "));
            Assert.True(DisplayHelper.Change16to10Ratio());
            Assert.Equal(new Size(1920, 1200), StandIn.SecondScreen().Resolution);

            DisplayHelper.ChangeResolution(new Size(2560, 1600));
            // Already at 16:10, the call still returns true and keeps 2560 x 1600.
            Assert.True(DisplayHelper.Change16to10Ratio());
            Assert.Equal(new Size(2560, 1600), StandIn.SecondScreen().Resolution);

            DisplayHelper.ChangeDisplayMode(DisplayMode.Duplicate);
            DisplayHelper.ChangeResolution(new Size(1920, 1080));
            // In Duplicate the call returns false, even with a 16:9 resolution.
            Assert.False(DisplayHelper.Change16to10Ratio());
        }

        [Fact]
        public void RotatesTheSecondScreen()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);

            Assert.True(DisplayHelper.Rotate(DisplayOrientation.Orientation90));
            var second = StandIn.SecondScreen();
            Assert.Equal(DisplayOrientation.Orientation90, second.Orientation);
            // Rotating by 90 swaps width and height, so 2560 x 1600 becomes 1600 x 2560.
            Assert.Equal(new Size(1600, 2560), second.Resolution);

            Assert.True(DisplayHelper.Rotate(DisplayOrientation.Orientation270));
            second = StandIn.SecondScreen();
            Assert.Equal(DisplayOrientation.Orientation270, second.Orientation);
            Assert.Equal(new Size(1600, 2560), second.Resolution);
        }

        [Fact]
        public void MovesAMonitorOnceConfirmed()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);

            DisplayHelper.ChangePosition(2, new Point(-2560, 100));
            // Without ConfirmPosition the move does not stay, and the screen is still at its
            // listed 4480, 0.
            Assert.Equal(new Point(4480, 0), StandIn.SecondScreen().Position);

            DisplayHelper.ChangePosition(2, new Point(-2560, 100));
            DisplayHelper.ConfirmPosition();
            Assert.Equal(new Point(-2560, 100), StandIn.SecondScreen().Position);
        }

        [Fact]
        public void ChangePositionBeforeAnyListingDoesNothing()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);
            // Displays has already listed the monitors, so pathInfos is cleared by reflection to
            // return the helper to its state before any listing.
            typeof(DisplayHelper).GetField("pathInfos", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            DisplayHelper.ChangePosition(2, new Point(-2560, 100));
            DisplayHelper.ConfirmPosition();

            // With no path information, neither the move nor the confirm changes anything.
            Assert.Equal(new Point(4480, 0), StandIn.SecondScreen().Position);
        }

        [Fact]
        public void ChangesTheScaleOnlyToOneInTheTable()
        {
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);

            // 200 is two 25-point steps above the recommended 150. The call returns 2 and the
            // stored scale reads 200.
            Assert.Equal(2, DisplayHelper.ChangeScale(200));
            Assert.Equal(200, StandIn.SecondScreen().Scale);

            // 110 is not in the table, so the call returns -3 and the scale stays 200.
            Assert.Equal(-3, DisplayHelper.ChangeScale(110));
            Assert.Equal(200, StandIn.SecondScreen().Scale);
        }

        [Fact]
        public void WritesTheDpiValueOfTheSecondScreen()
        {
            var perMonitor = Registry(true);

            // The three ids are filled by the listing inside Registry, so ScaleRegistry targets
            // the Tablet display.
            new ScaleRegistry(DisplayHelper.SecondScreenTargetAdapterIdLowPart, DisplayHelper.SecondScreenTargetAdapterIdHighPart, DisplayHelper.SecondScreenTargetId).ChangeScaleRegistry(2);

            using (var key = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64).OpenSubKey(perMonitor))
            {
                Assert.Equal(2, key.GetValue("DpiValue"));
            }
        }

        [Fact]
        public void WritesNoDpiValueWithoutAScaleFactorsSubkey()
        {
            var perMonitor = Registry(false);

            new ScaleRegistry(DisplayHelper.SecondScreenTargetAdapterIdLowPart, DisplayHelper.SecondScreenTargetAdapterIdHighPart, DisplayHelper.SecondScreenTargetId).ChangeScaleRegistry(2);

            // When no ScaleFactors subkey matches, no per-monitor key is created at all.
            Assert.Null(RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64).OpenSubKey(perMonitor));
        }

        /// <summary>
        /// Puts what Windows holds into a registry of the test's own, lists a second screen, and
        /// returns the per-monitor key that the DPI value belongs under.
        /// </summary>
        private static string Registry(bool withScaleFactors)
        {
            // This is set before any key is opened, so every key lives under a folder of the temp
            // directory kept for these tests.
            System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "quavilor-registry"));
            // A fresh SID on each call keeps every run's per-monitor key apart from earlier runs.
            var sid = "S-1-5-21-" + System.Guid.NewGuid().GetHashCode();
            // The subkey carries sam0f9c, the Tablet line's id, which also shows in the second
            // screen's device path.
            var subkey = "sam0f9c_22_07e6_4c^0123456789abcdef";
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // The expected per-monitor key begins with the SID written here.
                machine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI").SetValue("SelectedUserSID", sid);
                // Deleting and rebuilding the tree leaves only the one subkey below, whatever an
                // earlier test wrote.
                machine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\ScaleFactors", false);
                var factors = machine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\ScaleFactors");
                factors.CreateSubKey(withScaleFactors ? subkey : "del41a9_17_07e3_2e^0123456789abcdef");
            }
            StandIn.Displays(StandIn.Laptop, StandIn.Tablet);
            return sid + @"\Control Panel\Desktop\PerMonitorSettings\" + subkey;
        }
    }
}

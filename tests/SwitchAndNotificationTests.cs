/*
 * Checks the launch of the display switch program and the console display state notification. The
 * launch test waits for the library's log line and for the program's own output. The notification
 * tests drive the state through winstub_set_console_display_state. While the launch runs, dup and
 * dup2 from libc point standard output at a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Quavilor.SecondScreen.Display.Tests
{
    public class SwitchAndNotificationTests
    {
        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [Fact]
        public void LaunchesTheDisplaySwitch()
        {
            // Putting stubs/bin first on PATH means the launched program is found there before any
            // other.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bin"));
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            var output = Path.GetTempFileName();
            StandIn.ClearLog();

            // The started programs write to this process's standard output: send it to a file meanwhile.
            var saved = dup(1);
            using (var file = File.OpenWrite(output))
            {
                // Here the file handle is a descriptor, so dup2 makes descriptor 1 write into the
                // file, and the saved copy restores it afterwards.
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                DisplayHelper.LaunchDisplaySwitch();
                dup2(saved, 1);
            }

            Assert.True(StandIn.Logged("LaunchDisplaySwitch result = True"));
            // The launched program may write after LaunchDisplaySwitch returns, so the file is
            // polled for up to ten seconds.
            for (var i = 0; i < 100 && !File.ReadAllText(output).Contains("projection menu opened"); i++) Thread.Sleep(100);
            Assert.Contains("DisplaySwitch: projection menu opened", File.ReadAllText(output));
        }

        [Fact]
        public void ReportsTheConsoleDisplayTurningOffAndOn()
        {
            var seen = new List<bool>();
            EventHandler<bool> handler = (sender, on) => seen.Add(on);
            DisplayStateNotification.DisplayStateChanged += handler;

            // The test expects each state set to raise the event at once, with 0 reported as off
            // and both 1 and 2 as on.
            StandIn.winstub_set_console_display_state(0);
            Assert.False(DisplayStateNotification.IsDisplayOn);
            StandIn.winstub_set_console_display_state(1);
            Assert.True(DisplayStateNotification.IsDisplayOn);
            StandIn.winstub_set_console_display_state(0);
            StandIn.winstub_set_console_display_state(2);
            DisplayStateNotification.DisplayStateChanged -= handler;

            Assert.Equal(new[] { false, true, false, true }, seen);
            Assert.True(DisplayStateNotification.IsDisplayOn);
        }

        [Fact]
        public void RegistersOnceAndEndsWithTheLastHandler()
        {
            var first = new List<bool>();
            var second = new List<bool>();
            EventHandler<bool> firstHandler = (sender, on) => first.Add(on);
            EventHandler<bool> secondHandler = (sender, on) => second.Add(on);
            DisplayStateNotification.DisplayStateChanged += firstHandler;
            DisplayStateNotification.DisplayStateChanged += secondHandler;

            // Once the first handler is removed, the next change reaches only the second, and
            // after both are removed, later changes reach neither list.
            DisplayStateNotification.DisplayStateChanged -= firstHandler;
            StandIn.winstub_set_console_display_state(0);
            DisplayStateNotification.DisplayStateChanged -= secondHandler;
            StandIn.winstub_set_console_display_state(1);
            StandIn.winstub_set_console_display_state(0);

            Assert.Empty(first);
            Assert.Equal(new[] { false }, second);
            // The last state sent was 0 and IsDisplayOn reads false, though no handler was
            // registered by then.
            Assert.False(DisplayStateNotification.IsDisplayOn);
        }
    }
}

/*
 * Sets up the displays the library sees: it writes one line per display to a temporary file,
 * resets the native winstub library over that file, and lists the displays through DisplayHelper.
 * It also collects every trace line the library writes, through a listener added in the static
 * constructor, so tests can wait for a given line.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Quavilor.SecondScreen.Display.Tests
{
    /// <summary>
    /// Writes the display set of the stand-in (stubs/winstub.c) and reads the library's log lines.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// Tests change one field with Replace and match it with its surrounding spaces, so only
        /// that field is hit.
        /// </summary>
        public const string Laptop = "LaptopPanel internal 1504 LEN40B2 1920 1080 60 0 0 0 1920x1080@60,1920x1080@48,1280x720@60,1280x720@48 1920x1080 -1,0,2";
        public const string Monitor = "DellMonitor hdmi 16625 DEL41A9 2560 1440 60 1920 0 0 2560x1440@60,2560x1440@30,1920x1080@60,1920x1080@30 2560x1440 0,1,3";
        public const string Tablet = "SecondScreen miracast 3361 sam0f9c 2560 1600 60 4480 0 0 2560x1600@60,2560x1600@30,1920x1200@60,1920x1200@30,1920x1080@60,1920x1080@30 2560x1600 -2,0,4";

        private static readonly LogLines log = new LogLines();

        static StandIn()
        {
            Trace.Listeners.Add(log);
        }

        [DllImport("winstub")]
        private static extern int winstub_reset(string path);

        [DllImport("winstub")]
        public static extern void winstub_set_console_display_state(uint state);

        /// <summary>Starts the stand-in over these displays, one line each, and lists them.</summary>
        public static System.Collections.Generic.List<DisplayMonitorInfo> Displays(params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            // The reset must count as many displays as lines written, or the test fails here
            // before any listing.
            Assert.Equal(lines.Length, winstub_reset(path));
            return DisplayHelper.GetDisplayMonitorSettings();
        }

        public static DisplayMonitorInfo SecondScreen() => DisplayHelper.GetDisplayMonitorSettings().Single(m => m.IsSecondScreen);

        /// <summary>
        /// Replacing the queue drops every earlier line at once.
        /// </summary>
        public static void ClearLog() => log.Lines = new ConcurrentQueue<string>();

        /// <summary>Waits up to ten seconds for a log line that holds the text.</summary>
        public static bool Logged(string text)
        {
            // 100 checks 100 ms apart make the ten seconds, and the sleep runs in the loop's step
            // after each failed check.
            for (var i = 0; i < 100; i++, Thread.Sleep(100))
            {
                if (log.Lines.Any(line => line.Contains(text))) return true;
            }
            return false;
        }

        private sealed class LogLines : TraceListener
        {
            /// <summary>
            /// A ConcurrentQueue lets lines be enqueued while Logged enumerates it.
            /// </summary>
            public ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

            public override void Write(string message) => Lines.Enqueue(message);

            public override void WriteLine(string message) => Lines.Enqueue(message);
        }
    }
}

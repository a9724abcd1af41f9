/*
 * Prints each monitor the display library reports, one block of lines per monitor with its
 * identity, geometry, second-screen flags, resolutions and scales, then the current display mode.
 */
using System;
using System.Diagnostics;
using Quavilor.SecondScreen.Display;

namespace Example
{
    /// <summary>
    /// Lists the monitors with their settings and prints the display mode, with the library's log lines.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Log.Write goes through Trace.WriteLine, so this listener must be added before the
            // first library call, or the library's lines never reach the console.
            Trace.Listeners.Add(new ConsoleTraceListener());

            foreach (var monitor in DisplayHelper.GetDisplayMonitorSettings())
            {
                Console.WriteLine($"Monitor {monitor.MonitorNumber}: {monitor.MonitorName} ({monitor.DeviceType})");
                Console.WriteLine($"  device path {monitor.MonitorDevicePath}, mode info index {monitor.ModeInfoIndex}");
                Console.WriteLine($"  resolution {monitor.Resolution.Width} x {monitor.Resolution.Height} at ({monitor.Position.X}, {monitor.Position.Y}), {monitor.Orientation}");
                Console.WriteLine($"  second screen {monitor.IsSecondScreen}, Miracast {monitor.IsMiracast}, local PC {monitor.IsLocalPc}, internal {monitor.IsInternal}, One UI 5.1.1 or higher {monitor.IsOneUI511OrHigher}");
                // Resolutions is a List, so ConvertAll turns each size into "width x height" text
                // before the join. An empty list prints as nothing.
                Console.WriteLine($"  mode {monitor.Mode}, recommended resolution {monitor.RecommendedResolution.Width} x {monitor.RecommendedResolution.Height}, resolutions {string.Join(", ", monitor.Resolutions.ConvertAll(r => $"{r.Width} x {r.Height}"))}");
                // Scale, RecommendedScale and Scales print as percentages, so 150 reads as 150%.
                Console.WriteLine($"  scale {monitor.Scale}%, recommended {monitor.RecommendedScale}%, scales {string.Join(", ", monitor.Scales)}");
            }

            Console.WriteLine($"Display mode: {DisplayHelper.GetCurrentDisplayMode()}");
        }
    }
}

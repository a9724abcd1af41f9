/*
 * Reads and changes the Windows display configuration through the native QueryDisplayConfig,
 * DisplayConfigGetDeviceInfo and SetDisplayConfig calls wrapped by NativeDisplay.
 * InitializeDisplayConfig fills the static path and mode arrays and the current topology, rewrites
 * each path's output technology and moves Miracast paths to the end. Most public methods either
 * call it first or work on whatever its last call left. A path counts as the second screen when
 * its friendly monitor name is one of the known names and it is connected over Miracast; that path
 * is kept in secondScreenPathInfo, which SecondScreenUseUniqueSource or CreateDisplayMonitorInfo
 * sets. Resolution, scale, orientation and position changes go to DisplaySettings and
 * ScaleSettings built from a stored path, while topology changes go straight to SetDisplayConfig,
 * and all state is static and shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics.Display;

namespace Quavilor.SecondScreen.Display
{
    using diag = Quavilor.SecondScreen.Diagnostics;

    /// <summary>
    /// Static-only helper; GetDisplayMonitorSettings must run before ChangePosition, because it
    /// builds the list from monitor number to path that ChangePosition indexes.
    /// </summary>
    public class DisplayHelper
    {
        // Target device name is EDID Product Name.
        private const string SecondScreenMonitorFriendlyDeviceName = "S24F350";
        private const string NewSecondScreenMonitorFriendlyDeviceName = "SecondScreen";
        private const string LocalPcMonitorFriendlyDeviceName = "LocalPC";

        // Target device product code id is EDID Product Code.
        private const ushort NotSupportedEdidProductCodeId = 3360;

        /// <summary>
        /// ForceUint32 stays until the first successful QueryDisplayConfig writes the real
        /// topology; GetDisplayMode maps it, like any other unlisted value, to Extend.
        /// </summary>
        private static DisplayConfigTopologyId currentTopology = DisplayConfigTopologyId.ForceUint32;
        /// <summary>
        /// Null until InitializeDisplayConfig first gets past the buffer size query; methods that
        /// use it without refreshing see the configuration from that last call, reordered with
        /// Miracast paths last.
        /// </summary>
        private static DisplayConfigPathInfo[] pathInfos;
        /// <summary>
        /// Indexed by the sourceInfo and targetInfo modeInfoIdx values held in pathInfos, so both
        /// arrays must come from the same query.
        /// </summary>
        private static DisplayConfigModeInfo[] modeInfos;
        // The paths of the listed monitors, in the order of their monitor numbers.
        private static readonly List<DisplayConfigPathInfo> monitorPathInfos = new List<DisplayConfigPathInfo>();

        /// <summary>
        /// Holds a copy of the path picked as the second screen; it stays at the default value
        /// until a matching Miracast path is found and is not cleared when a later query finds
        /// none. Change16to10Ratio checks for the default value, while Rotate, ChangeScale and
        /// ChangeResolution use it as is.
        /// </summary>
        internal static DisplayConfigPathInfo secondScreenPathInfo;

        /// <summary>
        /// These three read the adapter LUID parts and target id of the stored second screen path,
        /// so they reflect the last path chosen.
        /// </summary>
        public static uint SecondScreenTargetAdapterIdLowPart => secondScreenPathInfo.targetInfo.adapterId.LowPart;
        public static uint SecondScreenTargetAdapterIdHighPart => secondScreenPathInfo.targetInfo.adapterId.HighPart;
        public static uint SecondScreenTargetId => secondScreenPathInfo.targetInfo.id;

        public static void LaunchDisplaySwitch()
        {
            diag.Log.Write("(+)");

            try
            {
                #region sysnative activate (* only for os 32bit)
                // Disabling file system redirection lets cmd and DisplaySwitch.exe resolve to the
                // native System32 copies when this runs as a 32-bit process on 64-bit Windows;
                // oldValue carries the state the revert call needs.
                var oldValue = IntPtr.Zero;
                NativeDisplay.Wow64DisableWow64FsRedirection(ref oldValue);
                #endregion

                using (var process = new Process())
                {
                    // cmd /C Start launches DisplaySwitch.exe detached, so cmd exits right away
                    // and no console window shows; the logged result only tells whether cmd itself
                    // started.
                    var startInfo = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "cmd",
                        Arguments = @"/C Start DisplaySwitch.exe"
                    };
                    process.StartInfo = startInfo;
                    var result = process.Start();
                    diag.Log.Write($"result = {result}");
                }

                #region sysnative deactivate (* only for os 32bit)
                // Restores redirection for the calling thread once the process has been started.
                NativeDisplay.Wow64RevertWow64FsRedirection(oldValue);
                #endregion
            }
            catch (Exception ex)
            {
                diag.Log.Write($"Exception : {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false when no second screen is found or it shares a source with another display;
        /// otherwise returns true, either because the resolution already has a 16:10 ratio or after
        /// asking for 1920 x 1200, whatever that change reports.
        /// </summary>
        public static bool Change16to10Ratio()
        {
            diag.Log.Write("(+)");

            if (!SecondScreenUseUniqueSource())
            {
                diag.Log.Write("Second Screen is not Extend mode");
                return false;
            }

            if (secondScreenPathInfo.Equals(default(DisplayConfigPathInfo)))
            {
                return false;
            }

            var secondDisplaySettings = new DisplaySettings(secondScreenPathInfo, false);
            // Cross-multiplying avoids division: 1920 x 1200 gives 1200*16 = 19200 and 1920*10 =
            // 19200, a match; 1920 x 1080 gives 17280 against 19200 and goes on to the change.
            if (secondDisplaySettings.Resolution.Height * 16 == secondDisplaySettings.Resolution.Width * 10)
            {
                diag.Log.Write("The display resolution is already 16:10 ratio.");
                return true;
            }

            // The target is always 1920 x 1200, whatever the current size.
            secondDisplaySettings.ChangeResolution(new Size(1920, 1200));

            return true;
        }

        /// <summary>
        /// Applies the orientation to the stored second screen path without refreshing the
        /// configuration first and returns what ChangeOrientation reports.
        /// </summary>
        public static bool Rotate(DisplayOrientation orientation)
        {
            diag.Log.Write("(+) orientation = " + orientation.ToString());

            DisplaySettings secondDisplaySettings = new DisplaySettings(secondScreenPathInfo, false);

            return secondDisplaySettings.ChangeOrientation(orientation);
        }

        /// <summary>
        /// Header.Size must equal the marshalled struct size and Type selects the target name query
        /// for the native call to fill the struct. The struct is returned whatever the result code,
        /// which is only logged.
        /// </summary>
        static DisplayConfigTargetDeviceName GetDisplayConfigTargetDeviceName(LUID adapterID, uint targetID)
        {
            var displayConfigTargetDeviceName = new DisplayConfigTargetDeviceName
            {
                Header = {
                    Size = (uint)Marshal.SizeOf(typeof(DisplayConfigTargetDeviceName)),
                    AdapterID = adapterID,
                    ID = targetID,
                    Type = DisplayConfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME
                }
            };
            var result = NativeDisplay.DisplayConfigGetDeviceInfo(ref displayConfigTargetDeviceName);
            diag.Log.Write($"result = {result}");

            return displayConfigTargetDeviceName;
        }

        /// <summary>
        /// Return Second Screen uses Unique Source or not
        /// Return value is 'true' if Second Screen uses unique source
        /// </summary>
        /// <returns>True : Second Screen uses Unique Source, False : Other else</returns>
        /// <remarks>
        /// Second Screen is Extend mode and this returns 'true'.
        /// Second Screen is Mirroring mode and returns 'false'.
        /// </remarks>
        private static bool SecondScreenUseUniqueSource()
        {
            try
            {
                InitializeDisplayConfig();

                // Walks every path, remembering the second screen path's source mode index and
                // collecting the source mode indexes of all other paths. Extend mode is detected
                // when no other path uses the same source: an internal panel on source index 0 and
                // the second screen on index 1 gives true, while both on index 0, as in clone
                // mode, gives false. If several paths match, the last one sets both the index and
                // secondScreenPathInfo.
                var uniqueSource = false;
                var uniqueSourceIndex = uint.MaxValue;
                var useSourceIndexes = new List<uint>();
                for (var i = 0; i < pathInfos.Length; i++)
                {
                    var displayConfigTargetDeviceName =
                        GetDisplayConfigTargetDeviceName(pathInfos[i].targetInfo.adapterId, pathInfos[i].targetInfo.id);

                    if (displayConfigTargetDeviceName.Equals(default(DisplayConfigTargetDeviceName)))
                    {
                        continue;
                    }

                    // Tests the output technology that SetActualVideoOutputTechnology wrote during
                    // InitializeDisplayConfig.
                    var isGalaxy = pathInfos[i].targetInfo.outputTechnology == DisplayConfigVideoOutputTechnology.Miracast;

                    // Second Screen name connected over Miracast
                    if (IsSecondScreenName(displayConfigTargetDeviceName.MonitorFriendlyDeviceName) && isGalaxy)
                    {
                        uniqueSource = true;
                        uniqueSourceIndex = pathInfos[i].sourceInfo.modeInfoIdx;
                        // Stored even if the method later returns false, so a duplicated second
                        // screen still becomes the target of later change calls.
                        secondScreenPathInfo = pathInfos[i];                        
                        continue;
                    }

                    // not Second Screen
                    useSourceIndexes.Add(pathInfos[i].sourceInfo.modeInfoIdx);
                }

                // uniqueSourceIndex stays uint.MaxValue when nothing matched, and the first test
                // already returns false in that case.
                if (!uniqueSource || useSourceIndexes.Contains(uniqueSourceIndex))
                {
                    // not Second Screen or Mirroring mode
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions, such as from a null pathInfos when the buffer size query has never
                // succeeded, are logged and end in false.
                diag.Log.Write(ex.StackTrace);
                diag.Log.Write(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Builds one DisplayMonitorInfo per usable path, numbering them from 1 in the reordered
        /// path order, so Miracast displays get the highest numbers. monitorPathInfos is rebuilt in
        /// step, so monitor number n maps to monitorPathInfos[n - 1]. Paths for which
        /// CreateDisplayMonitorInfo returns null are skipped and use up no number.
        /// </summary>
        public static List<DisplayMonitorInfo> GetDisplayMonitorSettings()
        {
            diag.Log.Write("(+)");

            var monitors = new List<DisplayMonitorInfo>();
            InitializeDisplayConfig();
            monitorPathInfos.Clear();

            var monitorNumber = 1;
            foreach (var pathInfo in pathInfos)
            {
                diag.Log.Write($"outputTechnology = {pathInfo.targetInfo.outputTechnology}");

                // Passes the target mode index, and CreateDisplayMonitorInfo looks the path up
                // again by that index.
                var monitor = CreateDisplayMonitorInfo(pathInfo.targetInfo.modeInfoIdx);
                if (monitor == null)
                {
                    continue;
                }

                monitor.MonitorNumber = monitorNumber++;

                monitors.Add(monitor);
                monitorPathInfos.Add(pathInfo);
                diag.Log.Write($"MonitorNumber = {monitor.MonitorNumber}, " +
                    "MonitorName = " + monitor.MonitorName + ", " +
                    $"Resolution = {monitor.Resolution.Width} x {monitor.Resolution.Height}, " +
                    $"X = {monitor.Position.X}, Y = {monitor.Position.Y}");
            }

            diag.Log.Write("(-)");

            return monitors;
        }

        /// <summary>
        /// 디스플레이 정보를 읽을 수 있도록 초기화 한다.
        /// </summary>
        private static void InitializeDisplayConfig()
        {
            diag.Log.Write("(+)");

            // The same DatabaseCurrent flag is used for both calls, and it is the flag under which
            // QueryDisplayConfig fills currentTopology. If the size query fails, the method
            // returns before touching the arrays, leaving those of the previous call, or null.
            var result = NativeDisplay.GetDisplayConfigBufferSizes(QueryDisplayFlags.DatabaseCurrent, out var pathsCount, out var modesCount);
            if (result != (uint)DisplayError.ErrorSuccess)
            {
                diag.Log.Write($"result = {result}");
                return;
            }

            // Fresh arrays are allocated before the query, so if QueryDisplayConfig fails the
            // fields hold zeroed entries and the two steps below are skipped.
            pathInfos = new DisplayConfigPathInfo[pathsCount];
            modeInfos = new DisplayConfigModeInfo[modesCount];

            result = NativeDisplay.QueryDisplayConfig(QueryDisplayFlags.DatabaseCurrent, ref pathsCount, pathInfos, ref modesCount, modeInfos, ref currentTopology);
            diag.Log.Write($"currentTopology =  {currentTopology}");
            if (result != NativeDisplay.ERROR_SUCCESS)
            {
                diag.Log.Write($"result = {result}");
                return;
            }

            // Order matters: output technologies are rewritten first, because the sort and every
            // later Miracast test read the rewritten value.
            SetActualVideoOutputTechnology();
            OrderByVideoOutputTechnology();
        }

        //현재 연결 중인 디바이스의 실제 연결 방식을 update
        private static void SetActualVideoOutputTechnology()
        {
            // Replaces each path's reported output technology with the base type
            // GetVideoOutputTechnology returns for its adapter and target.
            for (int i = 0; i < pathInfos.Length; i++)
            {
                pathInfos[i].targetInfo.outputTechnology = GetVideoOutputTechnology(pathInfos[i].targetInfo.adapterId, pathInfos[i].targetInfo.id);
            }
        }

        private static void OrderByVideoOutputTechnology()
        {
            // OrderByDescending sorts by the enum value of the output technology, then the loop
            // pulls Miracast paths out and appends them in their sorted order, so they end up last
            // whatever their enum value. pathInfos becomes a new array while modeInfos is
            // unchanged, so the mode indexes in the paths still point into it.
            var sortedDisplayConfigPathInfos = new List<DisplayConfigPathInfo>();

            var displayConfigPathInfos = pathInfos.ToList().OrderByDescending(x => x.targetInfo.outputTechnology);
            var secondScreenConfigPathInfos = new List<DisplayConfigPathInfo>();

            foreach (var displayConfigPathInfo in displayConfigPathInfos)
            {
                // 두번째 화면은 제일 마지막으로 처리한다.
                if (displayConfigPathInfo.targetInfo.outputTechnology == DisplayConfigVideoOutputTechnology.Miracast)
                {
                    secondScreenConfigPathInfos.Add(displayConfigPathInfo);
                }
                else
                {
                    sortedDisplayConfigPathInfos.Add(displayConfigPathInfo);
                }
            }

            sortedDisplayConfigPathInfos.AddRange(secondScreenConfigPathInfos);

            pathInfos = sortedDisplayConfigPathInfos.ToArray();
        }

        // 두번째 화면 : Miracast
        private static DisplayConfigVideoOutputTechnology GetVideoOutputTechnology(LUID adapterID, uint targetID)
        {
            // Asks for the target's base output technology; on failure the error is logged and the
            // struct's OutputTechnology field is returned regardless.
            var displayConfigTargetBaseType = new DisplayConfigTargetBaseType
            {
                Header = {
                    Size = (uint)Marshal.SizeOf(typeof(DisplayConfigTargetBaseType)),
                    AdapterID = adapterID,
                    ID = targetID,
                    Type = DisplayConfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE
                }
            };

            var displayError = NativeDisplay.DisplayConfigGetDeviceInfo(ref displayConfigTargetBaseType);
            if (displayError != (uint)DisplayError.ErrorSuccess)
            {
                diag.Log.Write($"error = {displayError}");
            }

            return displayConfigTargetBaseType.OutputTechnology;
        }

        private static DisplayMonitorInfo CreateDisplayMonitorInfo(uint modeInfoIndex)
        {
            diag.Log.Write($"(+) modeInfoIndex = {modeInfoIndex}");

            // Takes the first path whose target mode index equals the argument; FirstOrDefault
            // yields the default struct when none matches, which ends in null.
            var displayConfigPathInfo = pathInfos.FirstOrDefault(x => (x.targetInfo.modeInfoIdx == modeInfoIndex));
            if (displayConfigPathInfo.Equals(default(DisplayConfigPathInfo)))
            {
                return null;
            }

            // Reads the source mode through the found path's source mode index; a source mode
            // equal to the default value ends in null.
            var displayConfigSourceMode = modeInfos[displayConfigPathInfo.sourceInfo.modeInfoIdx].sourceMode;
            if (displayConfigSourceMode.Equals(default(DisplayConfigSourceMode)))
            {
                return null;
            }

            var displayConfigTargetDeviceName = GetDisplayConfigTargetDeviceName(displayConfigPathInfo.targetInfo.adapterId, displayConfigPathInfo.targetInfo.id);
            if (displayConfigTargetDeviceName.Equals(default(DisplayConfigTargetDeviceName)))
            {
                return null;
            }

            diag.Log.Write($"MonitorName = {displayConfigTargetDeviceName.MonitorFriendlyDeviceName}");
            diag.Log.Write($"MonitorDevicePath = {displayConfigTargetDeviceName.MonitorDevicePath}");

            var isInternal = displayConfigPathInfo.targetInfo.outputTechnology == DisplayConfigVideoOutputTechnology.Internal;
            var isMiracast = displayConfigPathInfo.targetInfo.outputTechnology == DisplayConfigVideoOutputTechnology.Miracast;

            // isSecondScreen condition
            // 1. Second Screen 이라는 모니터 이름을 가진다.
            // 2. Second Screen 호출로 윈도우에 연결된다.
            var isSecondScreen = IsSecondScreenName(displayConfigTargetDeviceName.MonitorFriendlyDeviceName) && isMiracast;
            // The LocalPC name also passes IsSecondScreenName, so a LocalPC Miracast display has
            // both flags set; GetDisplayDeviceType tests IsLocalPc before falling back to Tablet.
            var isLocalPc = IsLocalPcName(displayConfigTargetDeviceName.MonitorFriendlyDeviceName) && isMiracast;

            // Runs for each path while listing, so the last second screen path in order overwrites
            // secondScreenPathInfo.
            if (isSecondScreen)
            {
                // Second Screen device의 path info를 저장한다.
                secondScreenPathInfo = displayConfigPathInfo;
                diag.Log.Write($"EDIDManufactureID = {displayConfigTargetDeviceName.EDIDManufactureID}, " +
                    $"EDIDProductCodeID = {displayConfigTargetDeviceName.EDIDProductCodeID}");
            }

            // isSecondScreen is handed to DisplaySettings here, unlike the public change methods,
            // which always pass false.
            var displaySettings = new DisplaySettings(displayConfigPathInfo, isSecondScreen);
            var scaleSettings = new ScaleSettings(displayConfigPathInfo);

            // Mode comes from the shared currentTopology, so every monitor in one listing carries
            // the same mode. IsOneUI511OrHigher is true for any product code other than the one
            // constant.
            var monitor = new DisplayMonitorInfo()
            {
                ModeInfoIndex = modeInfoIndex,
                Resolution = displaySettings.Resolution,
                Position = displaySettings.Position,
                Mode = GetDisplayMode(),
                Orientation = displaySettings.Orientation,
                MonitorName = displayConfigTargetDeviceName.MonitorFriendlyDeviceName,
                MonitorDevicePath = displayConfigTargetDeviceName.MonitorDevicePath,
                IsInternal = isInternal,
                IsMiracast = isMiracast,
                IsSecondScreen = isSecondScreen,
                IsLocalPc = isLocalPc,
                IsOneUI511OrHigher = displayConfigTargetDeviceName.EDIDProductCodeID != NotSupportedEdidProductCodeId,
                RecommendedResolution = displaySettings.RecommendedResolution,
                Resolutions = displaySettings.Resolutions,
                Scales = scaleSettings.Scales,
                RecommendedScale = scaleSettings.RecommendedScale,
                Scale = scaleSettings.Scale
            };

            monitor.DeviceType = GetDisplayDeviceType(monitor);

            return monitor;
        }

        /// <summary>
        /// Checks run in order: null gives Tv, internal gives Laptop, any non-Miracast display
        /// gives Monitor, Miracast without a known name gives Tv, LocalPC gives Vst, and the
        /// remaining second screen gives Tablet.
        /// </summary>
        private static DisplayDeviceType GetDisplayDeviceType(DisplayMonitorInfo monitor)
        {
            if (monitor == null)
            {
                return DisplayDeviceType.Tv;
            }
            if (monitor.IsInternal)
            {
                return DisplayDeviceType.Laptop;
            }
            if (!monitor.IsMiracast)
            {
                return DisplayDeviceType.Monitor;
            }
            if (!monitor.IsSecondScreen && !monitor.IsLocalPc)
            {
                return DisplayDeviceType.Tv;
            }
            if (monitor.IsLocalPc)
            {
                return DisplayDeviceType.Vst;
            }

            return DisplayDeviceType.Tablet;
        }

        /// <summary>
        /// Refreshes the configuration so currentTopology reflects the present state before mapping
        /// it.
        /// </summary>
        public static DisplayMode GetCurrentDisplayMode()
        {
            InitializeDisplayConfig();

            var mode = GetDisplayMode();

            diag.Log.Write($"displayMode = {mode}");

            return mode;
        }

        private static DisplayMode GetDisplayMode()
        {
            // Clone maps to Duplicate, Internal to PcScreenOnly and External to SecondScreenOnly;
            // any other value, including the ForceUint32 start value, falls through to Extend.
            switch (currentTopology)
            {
                case DisplayConfigTopologyId.Extend:
                    return DisplayMode.Extend;
                case DisplayConfigTopologyId.Clone:
                    return DisplayMode.Duplicate;
                case DisplayConfigTopologyId.Internal:
                    return DisplayMode.PcScreenOnly;
                case DisplayConfigTopologyId.External:
                    return DisplayMode.SecondScreenOnly;
            }
            return DisplayMode.Extend;
        }

        public static void ChangeDisplayMode(DisplayMode displayMode)
        {
            diag.Log.Write("(+) displayMode = " + displayMode.ToString());

            // Apply with one topology flag and no path or mode arrays asks Windows for the stored
            // configuration of that topology; a mode not listed below leaves only Apply set.
            var flags = SdcFlags.Apply;
            switch (displayMode)
            {
                case DisplayMode.Extend:
                    flags |= (SdcFlags.TopologyExtend);
                    break;

                case DisplayMode.Duplicate:
                    flags |= SdcFlags.TopologyClone;
                    break;

                case DisplayMode.SecondScreenOnly:
                    flags |= SdcFlags.TopologyExternal;
                    break;

                case DisplayMode.PcScreenOnly:
                    flags |= SdcFlags.TopologyInternal;
                    break;
            }

            // The result is only logged; pathInfos and currentTopology are not refreshed here.
            var hr = NativeDisplay.SetDisplayConfig(0, null, 0, null, flags);
            diag.Log.Write($"hr = {hr}");
        }

        private static bool IsSecondScreenName(string monitorName)
        {
            diag.Log.Write("(+)");

            if (string.IsNullOrEmpty(monitorName))
            {
                return false;
            }

            // Exact, case-sensitive comparison against three names, so LocalPC also counts as a
            // second screen name.
            if (monitorName == SecondScreenMonitorFriendlyDeviceName ||
                monitorName == NewSecondScreenMonitorFriendlyDeviceName ||
                monitorName == LocalPcMonitorFriendlyDeviceName)
            {
                return true;
            }

            return false;
        }

        private static bool IsLocalPcName(string monitorName)
        {
            diag.Log.Write("(+)");

            if (string.IsNullOrEmpty(monitorName))
            {
                return false;
            }

            if (monitorName == LocalPcMonitorFriendlyDeviceName)
            {
                return true;
            }

            return false;
        }

        public static void DisconnectDisplay()
        {
            diag.Log.Write("(+)");

            try
            {
                // Second Screen only 일 경우 Pc screen only 로 바꾼다.
                if (currentTopology == DisplayConfigTopologyId.External)
                {
                    ChangeDisplayMode(DisplayMode.PcScreenOnly);
                    return;
                }

                // Second Screen 의 transport type 은 Miracast 이다.
                // Miracast display 를 제거한다.
                for (var i = 0; i < pathInfos.Length; i++)
                {
                    // Only the first Miracast path is touched: clearing its flags marks it
                    // inactive, then the whole supplied configuration is applied and saved to the
                    // database, with AllowChanges letting Windows adjust the supplied modes where
                    // needed.
                    if (pathInfos[i].targetInfo.outputTechnology == DisplayConfigVideoOutputTechnology.Miracast)
                    {
                        pathInfos[i].flags = 0;
                        var hr = NativeDisplay.SetDisplayConfig(
                            pathInfos.Length,
                            pathInfos,
                            modeInfos.Length,
                            modeInfos,
                            SdcFlags.UseSuppliedDisplayConfig | SdcFlags.Apply | SdcFlags.SaveToDatabase | SdcFlags.AllowChanges);

                        diag.Log.Write($"hr = {hr}");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                diag.Log.Write($"Exception : {ex.Message}");
            }
        }

        /// <summary>
        /// Works on the stored second screen path with no refresh and returns the value
        /// ScaleSettings.ChangeScale gives.
        /// </summary>
        public static int ChangeScale(int scale)
        {
            diag.Log.Write("(+)");

            ScaleSettings secondScaleSettings = new ScaleSettings(secondScreenPathInfo);

            return secondScaleSettings.ChangeScale(scale);
        }

        /// <summary>
        /// Like ChangeScale, acts on the stored second screen path without reading the
        /// configuration again.
        /// </summary>
        public static void ChangeResolution(Size resolution)
        {
            diag.Log.Write("(+)");

            DisplaySettings secondDisplaySettings = new DisplaySettings(secondScreenPathInfo, false);
            secondDisplaySettings.ChangeResolution(resolution);
        }

        public static void ChangePosition(int monitorNumber, Point position)
        {
            diag.Log.Write("(+)");

            // A null pathInfos means no configuration was ever read; monitorPathInfos is filled
            // only by GetDisplayMonitorSettings.
            if (pathInfos == null)
            {
                return;
            }

            try
            {
                // monitorNumber is 1-based, so monitor 2 uses monitorPathInfos[1]; a number
                // outside the listed range throws ArgumentOutOfRangeException, which is logged
                // below.
                DisplaySettings updateDisplaySettings = new DisplaySettings(monitorPathInfos[monitorNumber - 1], false);
                updateDisplaySettings.ChangePosition(position);
            }
            catch (Exception ex)
            {
                diag.Log.Write($"Exception : {ex.Message}");
            }
        }
        
        public static void ConfirmPosition()
        {
            diag.Log.Write("(+)");

            try
            {
                DisplaySettings updateDisplaySettings = new DisplaySettings(secondScreenPathInfo, false);
                // Runs UpdateSettings through the second screen path, whichever monitor
                // ChangePosition moved.
                updateDisplaySettings.UpdateSettings();
            }
            catch (Exception ex)
            {
                diag.Log.Write($"Exception : {ex.Message}");
            }
        }

        /// <summary>
        /// async void: callers cannot await it and get control back at the first await, so every
        /// exception is caught inside, since one escaping an async void method would not reach the
        /// caller.
        /// </summary>
        public async static void DisplaySecondScreenOnly()
        {
            diag.Log.Write("(+)");

            try
            {
                ChangeDisplayMode(DisplayMode.SecondScreenOnly);

                // Waits two seconds after the topology switch before reading the second screen's
                // position.
                await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2));

                var secondDisplaySettings = new DisplaySettings(secondScreenPathInfo, false);

                // The primary display must sit at (0, 0), so everything shifts by this offset:
                // with the second screen at (1920, 0) and another monitor at (0, 0), the second
                // screen moves to (0, 0) and the other to (-1920, 0), keeping their layout.
                var offset = secondDisplaySettings.Position;

                diag.Log.Write($"offset X = {offset.X}, Y = {offset.Y}");

                // Set primary display
                secondDisplaySettings.SetPrimaryDisplay();
                secondDisplaySettings.ChangePosition(new Point(0, 0));

                // Change position of another child
                for (var i = 0; i < pathInfos.Length; i++)
                {
                    diag.Log.Write($"index = {i}");

                    if (pathInfos[i].targetInfo.id != secondScreenPathInfo.targetInfo.id)
                    {
                        diag.Log.Write($"ChangePosition index = {i}");

                        var displaySettings = new DisplaySettings(pathInfos[i], false);
                        
                        displaySettings.ChangePosition(new Point(displaySettings.Position.X - offset.X, displaySettings.Position.Y - offset.Y));
                    }
                }

                secondDisplaySettings.UpdateSettings();

                // Read the paths and modes again, so the new topology, primary and positions are the ones applied below
                InitializeDisplayConfig();

                diag.Log.Write($"SecondScreen Path ID = {secondScreenPathInfo.targetInfo.id}");

                // Other displays are disconnected
                for (var i = 0; i < pathInfos.Length; i++)
                {
                    diag.Log.Write($"({i}) ID = {pathInfos[i].targetInfo.id}");
                    // Every path whose target id differs from the stored second screen's has its
                    // flags cleared, which makes it inactive when the supplied configuration is
                    // applied.
                    if (pathInfos[i].targetInfo.id != secondScreenPathInfo.targetInfo.id)
                    {
                        diag.Log.Write($"Disconnect index = {i}");
                        pathInfos[i].flags = 0;
                    }
                }
                
                // Applies the edited arrays and saves them to the database, so only the second
                // screen path stays active.
                var hr = NativeDisplay.SetDisplayConfig(
                    pathInfos.Length,
                    pathInfos,
                    modeInfos.Length,
                    modeInfos,
                    SdcFlags.UseSuppliedDisplayConfig | SdcFlags.Apply | SdcFlags.SaveToDatabase | SdcFlags.AllowChanges);

                diag.Log.Write($"hr = {hr}");
            }
            catch (Exception ex)
            {
                diag.Log.Write($"Exception : {ex.Message}");
            }
        }
    }
}

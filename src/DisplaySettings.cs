/*
 * Reads and changes the mode of one display source through the Windows display APIs. The
 * constructor resolves the source's GDI device name from the path info, loads the current mode
 * into CurrentSettings and the public properties, and, if asked, builds the list of resolutions
 * that pass a driver test. Later change calls all start from CurrentSettings and the same device
 * name. ChangePosition and SetPrimaryDisplay only stage their changes, so UpdateSettings must be
 * called after them to apply what was staged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Quavilor.SecondScreen.Diagnostics;
using Windows.Foundation;

namespace Quavilor.SecondScreen.Display
{
    class DisplaySettings
    {
        public DisplayConfigPathInfo PathInfo { get; private set; }
        public string ViewGdiDeviceName { get; private set; }
        public Size Resolution { get; private set; }
        public Size RecommendedResolution { get; private set; }
        public Point Position { get; set; }
        public int Frequency { get; private set; }
        public DisplayOrientation Orientation { get; private set; }
        /// <summary>
        /// Every raw mode the device enumerates, repeats included; it stays empty unless supported
        /// settings were requested.
        /// </summary>
        List<DEVMODE> SupportedSettings = new List<DEVMODE>();
        public List<Size> Resolutions { get; private set; } = new List<Size>();
        /// <summary>
        /// The base mode for every test and change call below; ChangeOrientation writes into it
        /// directly.
        /// </summary>
        private DEVMODE CurrentSettings;


        public DisplaySettings(DisplayConfigPathInfo pathInfo, bool isRequiredSupportedSettings)
        {
            PathInfo = pathInfo;
            ViewGdiDeviceName = GetDisplayConfigSourceDeviceName();
            // Must run after the device name is known, since both the current-mode query and the
            // preferred-mode lookup depend on PathInfo and that name.
            UpdateCurrentDisplaySettings();
            if (isRequiredSupportedSettings)
            {
                UpdateSupportedDisplaySettings();
            }
        }

        private void UpdateCurrentDisplaySettings()
        {
            Log.Write("(+) ViewGdiDeviceName = " + ViewGdiDeviceName);

            CurrentSettings = new DEVMODE();

            // If this query fails, the properties keep their defaults and CurrentSettings stays a
            // fresh DEVMODE, which ChangeOrientation later checks for.
            if (!NativeDisplay.EnumDisplaySettings(ViewGdiDeviceName, NativeDisplay.ENUM_CURRENT_SETTINGS, ref CurrentSettings))
            {
                Log.Write("EnumDisplaySettings failed");
                return;
            }
            Log.Write($"Resolution: {CurrentSettings.dmPelsWidth} * {CurrentSettings.dmPelsHeight}, " +
                $"frequency: {CurrentSettings.dmDisplayFrequency}, BitsPerPel: {CurrentSettings.dmBitsPerPel}, " +
                $"Orientation: {CurrentSettings.dmDisplayOrientation}" +
                $"PositionX: {CurrentSettings.dmPositionX}, PositionY: {CurrentSettings.dmPositionY}");
            Resolution = new Size(CurrentSettings.dmPelsWidth, CurrentSettings.dmPelsHeight);
            Frequency = CurrentSettings.dmDisplayFrequency;
            // The raw orientation number from the DEVMODE is cast straight to the enum, so the
            // enum must use the same numbering.
            Orientation = (DisplayOrientation)CurrentSettings.dmDisplayOrientation;
            RecommendedResolution = GetDisplayConfigPreferredResolution();
            Position = new Point(CurrentSettings.dmPositionX, CurrentSettings.dmPositionY);
            Log.Write("(-)");
        }

        private void UpdateSupportedDisplaySettings()
        {
            Log.Write("(+) ViewGdiDeviceName = " + ViewGdiDeviceName);
            SupportedSettings = GetSupportedDisplaySettings();
            // Holds every size already tested, passed or not, so each distinct width and height is
            // tested once. For example, 1920x1080 at 60 Hz and again at 144 Hz triggers only one
            // test.
            List<Size> skippedResolution = new List<Size>();
            foreach (var setting in SupportedSettings)
            {
                if (!Resolutions.Any(x => { return (x.Width == setting.dmPelsWidth && x.Height == setting.dmPelsHeight); })
                    && !skippedResolution.Any(x => { return (x.Width == setting.dmPelsWidth && x.Height == setting.dmPelsHeight); }))
                {
                    skippedResolution.Add(new Size(setting.dmPelsWidth, setting.dmPelsHeight));
                    // Only sizes the driver accepts in a test call end up in Resolutions.
                    var result = TestResolution(setting.dmPelsWidth, setting.dmPelsHeight);
                    if (result == DisplayChangeResult.DISP_CHANGE_SUCCESSFUL)
                    {
                        Resolutions.Add(new Size(setting.dmPelsWidth, setting.dmPelsHeight));
                    }
                }
            }
            Log.Write("(-)");
        }

        public DisplayChangeResult TestResolution(int width, int height)
        {
            DEVMODE testModes = CurrentSettings;
            testModes.dmPelsWidth = width;
            testModes.dmPelsHeight = height;
            // Limiting dmFields to width and height makes the call consider only the new size and
            // ignore the other fields of the mode.
            testModes.dmFields = (int)Fields.DM_PELSHEIGHT | (int)Fields.DM_PELSWIDTH;
            // CDS_TEST asks Windows whether the mode could be set without applying it.
            var result = NativeDisplay.ChangeDisplaySettingsEx(ViewGdiDeviceName, ref testModes, IntPtr.Zero, ChangeDisplaySettingsFlags.CDS_TEST, IntPtr.Zero);
            Log.Write($"resolution = {width} x {height}, result = {result}");
            return result;
        }

        private string GetDisplayConfigSourceDeviceName()
        {
            DisplayConfigSourceDeviceName SourceDeviceName = new DisplayConfigSourceDeviceName();
            // DisplayConfigGetDeviceInfo uses the header's size and type to know which request
            // structure it was given.
            SourceDeviceName.Header.Size = (uint)Marshal.SizeOf(typeof(DisplayConfigSourceDeviceName));
            SourceDeviceName.Header.AdapterID = PathInfo.sourceInfo.adapterId;
            SourceDeviceName.Header.ID = PathInfo.sourceInfo.id;
            SourceDeviceName.Header.Type = DisplayConfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME;

            // The error code is only logged; the name is returned whatever the call reported.
            var error = NativeDisplay.DisplayConfigGetDeviceInfo(ref SourceDeviceName);
            Log.Write("error = " + error);
            return SourceDeviceName.ViewGdiDeviceName;
        }

        private Size GetDisplayConfigPreferredResolution()
        {
            Log.Write("(+)");

            DisplayConfigTargetPreferredMode preferredMode = new DisplayConfigTargetPreferredMode();
            preferredMode.Header.Size = (uint)Marshal.SizeOf(typeof(DisplayConfigTargetPreferredMode));
            preferredMode.Header.AdapterID = PathInfo.targetInfo.adapterId;
            preferredMode.Header.ID = PathInfo.targetInfo.id;
            preferredMode.Header.Type = DisplayConfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_PREFERRED_MODE;

            // The preferred mode is asked of the target side of the path, while the device name
            // comes from the source side.
            var hr = NativeDisplay.DisplayConfigGetDeviceInfo(ref preferredMode);
            Log.Write("hr = " + hr);
            Log.Write($"Width = {preferredMode.Width}, Height = {preferredMode.Height}");
            return new Size(preferredMode.Width, preferredMode.Height);
        }

        private List<DEVMODE> GetSupportedDisplaySettings()
        {
            List<DEVMODE> setting = new List<DEVMODE>();
            int index = 0;
            DEVMODE devmode = new DEVMODE();
            // Enumeration ends when Windows returns false for an index past the last mode.
            while (NativeDisplay.EnumDisplaySettings(ViewGdiDeviceName, index, ref devmode))
            {
                // The index is advanced inside this log call, so removing or moving the log line
                // without keeping the increment would query index 0 forever.
                Log.Write($"{index++}) Resolution: {devmode.dmPelsWidth} * {devmode.dmPelsHeight}, " +
                    $"frequency: {devmode.dmDisplayFrequency}, BitsPerPel: {devmode.dmBitsPerPel}, " +
                    $"Orientation: {devmode.dmDisplayOrientation}");
                setting.Add(devmode);
            }
            return setting;
        }

        public bool ChangeOrientation(DisplayOrientation targetOrientation)
        {
            Log.Write("(+) ViewGdiDeviceName = " + ViewGdiDeviceName);
            Log.Write("targetOrientation = " + targetOrientation);

            if (string.IsNullOrEmpty(ViewGdiDeviceName)) return false;
            // A DEVMODE equal to a default one is treated as "no current settings loaded", so
            // nothing is sent.
            if (CurrentSettings.Equals(new DEVMODE())) return false;

            // Going between landscape and portrait needs width and height swapped, or the driver
            // would get a mode whose size does not fit the new rotation.
            if (IsWidthHeightExchangeRequired(targetOrientation))
            {
                Log.Write("Exchange width height");
                ExchangeWidthHeight();
            }

            CurrentSettings.dmDisplayOrientation = (int)targetOrientation;
            // CDS_UPDATEREGISTRY with CDS_GLOBAL applies the mode at once and stores it for all
            // users.
            var result = NativeDisplay.ChangeDisplaySettingsEx(ViewGdiDeviceName, ref CurrentSettings, IntPtr.Zero, ChangeDisplaySettingsFlags.CDS_UPDATEREGISTRY | ChangeDisplaySettingsFlags.CDS_GLOBAL, IntPtr.Zero);
            Log.Write("result = " + result);
            if (result != DisplayChangeResult.DISP_CHANGE_SUCCESSFUL)
            {
                return false;
            }

            Orientation = targetOrientation;
            return true;
        }

        bool IsWidthHeightExchangeRequired(DisplayOrientation targetOrientation)
        {
            // Odd orientation values are a quarter turn from even ones. With current 0 and target
            // 1 the sum is 1, odd, so a swap is needed. With current 1 and target 3 the sum is 4,
            // even, and nothing is swapped.
            return ((int)targetOrientation + (int)Orientation) % 2 == 1;
        }

        void ExchangeWidthHeight()
        {
            var temp = CurrentSettings.dmPelsWidth;
            CurrentSettings.dmPelsWidth = CurrentSettings.dmPelsHeight;
            CurrentSettings.dmPelsHeight = temp;
        }

        public void ChangeResolution(Size resolution)
        {
            Log.Write("resolution = " + resolution);
            DEVMODE devmode = CurrentSettings;
            devmode.dmPelsWidth = (int)resolution.Width;
            devmode.dmPelsHeight = (int)resolution.Height;
            devmode.dmFields = (int)Fields.DM_PELSHEIGHT | (int)Fields.DM_PELSWIDTH;
            // Applied at once and stored; the outcome is only logged.
            var result = NativeDisplay.ChangeDisplaySettingsEx(ViewGdiDeviceName, ref devmode, IntPtr.Zero, ChangeDisplaySettingsFlags.CDS_UPDATEREGISTRY | ChangeDisplaySettingsFlags.CDS_GLOBAL, IntPtr.Zero);
            Log.Write("result = " + result);
        }

        public void ChangePosition(Point position)
        {
            Log.Write("position = " + position);
            DEVMODE devmode = CurrentSettings;
            devmode.dmPositionX = (int)position.X;
            devmode.dmPositionY = (int)position.Y;
            // Only the position field is marked, so the stored mode changes where the display sits
            // and nothing else.
            devmode.dmFields = (int)Fields.DM_POSITION;
            // CDS_NORESET stores the change without applying it, so several displays can be moved
            // before one UpdateSettings call.
            var result = NativeDisplay.ChangeDisplaySettingsEx(ViewGdiDeviceName, ref devmode, IntPtr.Zero, ChangeDisplaySettingsFlags.CDS_UPDATEREGISTRY | ChangeDisplaySettingsFlags.CDS_NORESET, IntPtr.Zero);
            Log.Write("result = " + result);
        }

        public void UpdateSettings()
        {
            // A null device name and a null mode tell Windows to apply all staged changes at once.
            var result = NativeDisplay.ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, ChangeDisplaySettingsFlags.CDS_NONE, IntPtr.Zero);
            Log.Write("result = " + result);
        }

        public void SetPrimaryDisplay()
        {
            // Marks this display as primary, again staged with CDS_NORESET until UpdateSettings
            // runs.
            NativeDisplay.ChangeDisplaySettingsEx(ViewGdiDeviceName, ref CurrentSettings, IntPtr.Zero, ChangeDisplaySettingsFlags.CDS_UPDATEREGISTRY | ChangeDisplaySettingsFlags.CDS_SET_PRIMARY | ChangeDisplaySettingsFlags.CDS_NORESET, IntPtr.Zero);
        }

    }
}

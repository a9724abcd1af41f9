/*
 * Writes a per-monitor display scale value into the registry of the user shown on the logon
 * screen. ChangeScaleRegistry runs a fixed chain: it reads that user's SID from HKLM, asks
 * DisplayConfigGetDeviceInfo for the target's monitor device path, and takes one segment of that
 * path as the monitor id. Next it finds a ScaleFactors subkey whose name contains that id, then
 * writes DpiValue under the user's PerMonitorSettings key of the same name. Any step that yields
 * an empty string stops the chain silently. Registry exceptions are logged and turned into empty
 * results.
 */
using Microsoft.Win32;
using Quavilor.SecondScreen.Diagnostics;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreen.Display
{
    public class ScaleRegistry
    {
        #region Const Values

        private const string LogonUIKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
        private const string SelectedUserSidValueName = "SelectedUserSID";
        private const string PerMonitorSettingsKey = @"Control Panel\Desktop\PerMonitorSettings";
        private const string DpiValueName = "DpiValue";
        private const string ScaleFactorsKey = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\ScaleFactors";

        #endregion


        #region Field

        /// <summary>
        /// ADAPTER LUID for Extended display
        /// </summary>
        internal LUID AdapterId { get; set; }

        /// <summary>
        /// Target ID for Extended display
        /// </summary>
        internal uint TargetId { get; set; }

        #endregion

        public ScaleRegistry(uint adapterIdLowPart, uint adapterIdHighPart, uint targetId)
        {
            // The adapter LUID is rebuilt from its two 32-bit halves, so it can be matched with
            // the path info that DisplayConfig returns.
            AdapterId = new LUID() { LowPart = adapterIdLowPart, HighPart = adapterIdHighPart };
            TargetId = targetId;
        }

        public void ChangeScaleRegistry(int scaleIndex)
        {
            Log.Write("(+) scaleIndex = " + scaleIndex);

            string sid = GetSelectedUserSid();
            Log.Write("sid = " + sid);
            if (string.IsNullOrEmpty(sid))
            {
                return;
            }

            string monitorId = GetMonitorId();
            Log.Write("monitorId = " + monitorId);
            if (string.IsNullOrEmpty(monitorId))
            {
                return;
            }

            string monitorSubkey = GetMonitorSubkey(sid, monitorId);
            Log.Write("monitorSubkey = " + monitorSubkey);
            if (string.IsNullOrEmpty(monitorSubkey))
            {
                return;
            }

            // Reached only when the SID, monitor id and subkey are all non-empty.
            SetScaleRegistry(monitorSubkey, scaleIndex);
        }

        private void SetScaleRegistry(string monitorSubkey, int scaleIndex)
        {
            Log.Write("(+)");

            try
            {
                using (var hku = OpenView(RegistryHive.Users))
                using (var monitorKey = hku.CreateSubKey(monitorSubkey))
                {
                    // The scale index is stored as a DWORD exactly as given; no range check is
                    // made here.
                    monitorKey.SetValue(DpiValueName, scaleIndex, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }
        }
        
        private string GetSelectedUserSid()
        {
            try
            {
                using (var hklm = OpenView(RegistryHive.LocalMachine))
                using (var logonUIKey = hklm.OpenSubKey(LogonUIKey))
                {
                    // The as cast gives null when the value is missing or not a string. A missing
                    // LogonUI key makes OpenSubKey return null, and the resulting exception is
                    // caught below.
                    return logonUIKey.GetValue(SelectedUserSidValueName) as string;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }

            return string.Empty;
        }

        private string GetMonitorId()
        {
            Log.Write("(+) Target ID = " + TargetId);

            DisplayConfigTargetDeviceName targetName = new DisplayConfigTargetDeviceName();
            targetName.Header.Size = (uint)Marshal.SizeOf(typeof(DisplayConfigTargetDeviceName));
            targetName.Header.AdapterID = AdapterId;
            targetName.Header.ID = TargetId;
            targetName.Header.Type = DisplayConfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME;

            var result = NativeDisplay.DisplayConfigGetDeviceInfo(ref targetName);
            Log.Write("result = " + result);

            // The result of the native call is only logged, and the device path in the structure
            // is parsed whatever it returned.
            return ParseMonitorId(targetName.MonitorDevicePath);
        }

        private string ParseMonitorId(string monitorPath)
        {
            Log.Write("(+) monitorPath = " + monitorPath);

            // The monitor id is the second '#'-separated segment. For
            // "\\?\DISPLAY#MON0001#inst#{guid}", the id is "MON0001". A path with no '#' gives an
            // empty id.
            string[] parsed = monitorPath.Split('#');
            if (parsed.Length < 2)
            {
                return string.Empty;
            }

            return parsed[1];
        }

        private string GetMonitorSubkey(string sid, string monitorId)
        {
            try
            {
                using (var hklm = OpenView(RegistryHive.LocalMachine))
                using (var dpiKey = hklm.OpenSubKey(ScaleFactorsKey))
                {
                    // Matching is by substring, and only the first matching subkey name is used.
                    string subkey = dpiKey.GetSubKeyNames().FirstOrDefault(x => x.Contains(monitorId));
                    if (!string.IsNullOrEmpty(subkey))
                    {
                        // The path is relative to HKEY_USERS: SID, then the per-monitor settings
                        // key, then the matched subkey name.
                        return sid + @"\" + PerMonitorSettingsKey + @"\" + subkey;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }

            return string.Empty;
        }

        private RegistryKey OpenView(RegistryHive registryHive)
        {
            RegistryKey registryKey;

            // PROCESSOR_ARCHITEW6432 is set when a 32-bit process runs on 64-bit Windows.
            bool is32Bit = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"));
            // On 64-bit Windows the 64-bit view is opened explicitly, so a 32-bit process reads
            // and writes the same keys as native tools rather than a redirected copy.
            if (Environment.Is64BitOperatingSystem || is32Bit)
            {
                registryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64);
            }
            else
            {
                registryKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32);
            }

            return registryKey;
        }
    }
}

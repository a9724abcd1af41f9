using System;
using System.Runtime.InteropServices;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.Display
{
    public class DisplayStateNotification
    {
        #region Const Values

        /// <summary>
        /// If this bit mask is set, the Recipient member specifies a pointer to a DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS structure.
        /// </summary>
        private const uint DEVICE_NOTIFY_CALLBACK = 0x00000002;

        /// <summary>
        /// Notifies the system of a change to a specified power setting. 
        /// Registered applications and services receive this event through the HandlerEx function. 
        /// Windows 2000:  This value is not supported.
        /// </summary>
        private const uint PBT_POWERSETTINGCHANGE = 0x00008013;

        #endregion

        #region Delegates

        public delegate uint DEVICE_NOTIFY_CALLBACK_ROUTINE(IntPtr Context, uint Type, IntPtr Setting);

        #endregion

        #region Structures
        /// <summary>
        /// Contains information about a power setting change. This structure is sent when a POWER_SETTING_CHANGE_NOTIFY 
        /// event in a service's HandlerEx function.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct POWERBROADCAST_SETTING
        {
            /// <summary>
            /// The setting whose value has changed.
            /// </summary>
            public Guid PowerSetting;

            /// <summary>
            /// The size of the Data member, in bytes. 
            /// </summary>
            public uint DataLength;

            /// <summary>
            /// The new value for the setting, described in Remarks.
            /// </summary>
            public byte Data;
        };

        /// <summary>
        /// Passed to PowerSettingRegisterNotification.
        /// </summary>
        public struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
        {
            /// <summary>
            /// Caller-provided callback
            /// </summary>
            [MarshalAs(UnmanagedType.FunctionPtr)]
            public DEVICE_NOTIFY_CALLBACK_ROUTINE Callback;

            /// <summary>
            /// The context to be passed to Callback.
            /// </summary>
            public IntPtr Context;
        };

        #endregion

        #region Imports

        [DllImport("powrprof.dll")]
        static extern uint PowerSettingRegisterNotification(ref Guid SettingGuid,
            uint Flags,
            ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS Recipient,
            out IntPtr RegistrationHandle);

        [DllImport("powrprof.dll")]
        static extern uint PowerSettingUnregisterNotification(IntPtr RegistrationHandle);

        #endregion

        #region Properties

        public static bool IsDisplayOn { get; private set; } = true;

        #endregion

        #region Field

        private static event EventHandler<bool> _displayStateChanged = null;

        /// <summary>
        /// Registers to receive online display notifications. 
        /// </summary>
        private static Guid GUID_CONSOLE_DISPLAY_STATE = new Guid("{6fe69556-704a-47a0-8f24-c28d936fda47}");

        private static DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _parameters;
        private static IntPtr _displayHandle = IntPtr.Zero;

        #endregion

        #region Events

        public static event EventHandler<bool> DisplayStateChanged
        {
            add
            {
                if (_displayStateChanged == null || _displayStateChanged?.GetInvocationList().Length == 0)
                {
                    RegisterDisplayStateNotification();
                }

                _displayStateChanged += value;
            }

            remove
            {
                _displayStateChanged -= value;

                if (_displayStateChanged == null || _displayStateChanged?.GetInvocationList().Length == 0)
                {
                    UnregisterDisplayStateNotification();
                }
            }
        }

        #endregion

        #region Methods

        private static void RegisterDisplayStateNotification()
        {
            try
            {
                Log.Write("(+)");

                UnregisterDisplayStateNotification();

                _parameters = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
                _parameters.Callback = DisplayStateCallback;
                _parameters.Context = IntPtr.Zero;

                PowerSettingRegisterNotification(ref GUID_CONSOLE_DISPLAY_STATE, DEVICE_NOTIFY_CALLBACK, ref _parameters, out _displayHandle);
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }
        }

        private static void UnregisterDisplayStateNotification()
        {
            try
            {
                Log.Write("(+)");

                if (_displayHandle != IntPtr.Zero)
                {
                    PowerSettingUnregisterNotification(_displayHandle);
                    _displayHandle = IntPtr.Zero;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }
        }

        private static uint DisplayStateCallback(IntPtr Context, uint Type, IntPtr Setting)
        {
            try
            {
                Log.Write("Type : " + Type.ToString("X"));

                if (Type == PBT_POWERSETTINGCHANGE)
                {
                    POWERBROADCAST_SETTING ps = (POWERBROADCAST_SETTING)Marshal.PtrToStructure(Setting, typeof(POWERBROADCAST_SETTING));

                    Log.Write("Data : " + ps.Data.ToString());

                    if (ps.Data == 0)
                    {
                        IsDisplayOn = false;
                    }
                    else
                    {
                        IsDisplayOn = true;
                    }

                    _displayStateChanged?.Invoke(null, IsDisplayOn);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception : " + ex.Message);
            }

            const uint ERROR_SUCCESS = 0;
            return ERROR_SUCCESS;

        }

        #endregion
    }
}

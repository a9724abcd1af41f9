/*
 * Declares the P/Invoke signatures and the native struct and enum layouts the program uses to talk
 * to the Windows display stack. These cover the legacy device and mode calls and the
 * display-configuration calls that query and set paths, modes and per-source device info. A query
 * normally takes three steps: GetDisplayConfigBufferSizes gives the counts, QueryDisplayConfig
 * fills arrays of that size, then DisplayConfigGetDeviceInfo reads details for a path's adapter
 * and source or target ID. Every device-info struct starts with DisplayConfigDeviceInfoHeader,
 * whose Type and Size tell the single native entry point which struct it was given.
 */
namespace Quavilor.SecondScreen.Display
{
    using System;
    using System.Runtime.InteropServices;

    internal static class NativeDisplay
    {
        public const int CCHDEVICENAME = 32;

        public const int CCHFORMNAME = 32;

        /// <summary>
        /// Passing this as the mode number makes EnumDisplaySettings read the mode in use instead
        /// of a list entry; ENUM_REGISTRY_SETTINGS reads the stored mode.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;

        public const int ENUM_REGISTRY_SETTINGS = -2;

        public const int ERROR_SUCCESS = 0;

        public const int ERROR_INVALID_PARAMETER = 87;

        /// <summary>
        /// Marks a path's modeInfoIdx as not pointing into the mode array.
        /// </summary>
        public const uint DISPLAYCONFIG_PATH_MODE_IDX_INVALID = 0xffffffff;

        /// <summary>
        /// These two calls must be paired: the disable call stores the previous redirection state
        /// in ptr, and the revert call takes that same value back.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// The struct is passed by ref, so the caller must set its size field before the call, as
        /// the native function requires.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EnumDisplayDevices(string lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern bool EnumDisplaySettingsEx(string lpszDeviceName, int iModeNum, out DEVMODE lpDevMode, uint dwFlags);

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern DisplayChangeResult ChangeDisplaySettings(ref DEVMODE lpDevMode, uint dwflags);

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern DisplayChangeResult ChangeDisplaySettingsEx(string lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, ChangeDisplaySettingsFlags dwflags, IntPtr lParam);

        /// <summary>
        /// Binds the same native function as the overload above, but takes the mode as an IntPtr so
        /// that IntPtr.Zero can be passed when no DEVMODE is given.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern DisplayChangeResult ChangeDisplaySettingsEx(string lpszDeviceName, IntPtr lpDevMode, IntPtr hwnd, ChangeDisplaySettingsFlags dwflags, IntPtr lParam);

        /// <summary>
        /// The path and mode arrays are only read; the counts say how many entries of each to use,
        /// and the SdcFlags choose between applying, validating and using a stock topology.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetDisplayConfig(
            int numPathArrayElements,
            [In] DisplayConfigPathInfo[] pathArray,
            int numModeInfoArrayElements,
            [In] DisplayConfigModeInfo[] modeInfoArray,
            SdcFlags flags);

        /// <summary>
        /// The counts go both ways: on entry they give the array sizes, and on return the number of
        /// entries written, so the arrays must be at least as large as GetDisplayConfigBufferSizes
        /// reported for the same flags.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int QueryDisplayConfig(
            QueryDisplayFlags flags,
            ref int numPathArrayElements,
            [Out] DisplayConfigPathInfo[] pathInfoArray,
            ref int modeInfoArrayElements,
            [Out] DisplayConfigModeInfo[] modeInfoArray,
            ref DisplayConfigTopologyId currentTopologyId);

        /// <summary>
        /// Only DatabaseCurrent reports a topology: AllPaths and OnlyActivePaths pass IntPtr.Zero for it.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int QueryDisplayConfig(
            QueryDisplayFlags flags,
            ref int numPathArrayElements,
            [Out] DisplayConfigPathInfo[] pathInfoArray,
            ref int modeInfoArrayElements,
            [Out] DisplayConfigModeInfo[] modeInfoArray,
            IntPtr currentTopologyId);

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetDisplayConfigBufferSizes(
            QueryDisplayFlags flags,
            out int numPathArrayElements,
            out int numModeInfoArrayElements);

        /// <summary>
        /// Every one of these overloads binds the same native function; each passes a different
        /// struct, and that struct's header Type and Size must match it.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetDeviceName deviceName);

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceDeviceName deviceName);

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetBaseType connectionType);

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigTargetPreferredMode targetPreferredMode);

        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int DisplayConfigGetDeviceInfo(ref DisplayConfigSourceScaleGet scaleSettings);

        /// <summary>
        /// Sends a device-info struct to the system; only the scale set request is bound here.
        /// </summary>
        [DllImport("User32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int DisplayConfigSetDeviceInfo(ref DisplayConfigSourceScaleSet scale);
    }

    /// <summary>
    /// PathActive is the bit of DisplayConfigPathInfo.flags that is set on paths currently driving
    /// a display.
    /// </summary>
    [Flags()]
    internal enum DisplayConfigFlags : uint
    {
        Zero = 0x00000000,
        PathActive = 0x00000001,
    }

    /// <summary>
    /// An adapter identifier held as two 32-bit halves; two values name the same adapter only when
    /// both parts match.
    /// </summary>
    internal struct LUID
    {
        public uint LowPart;

        public uint HighPart;
    }

    /// <summary>
    /// Set in each request header to choose what DisplayConfigGetDeviceInfo or
    /// DisplayConfigSetDeviceInfo reads or writes; ScaleSettings uses the two scale values.
    /// </summary>
    internal enum DisplayConfigDeviceInfoType : uint
    {
        DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1,
        DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2,
        DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_PREFERRED_MODE = 3,
        DISPLAYCONFIG_DEVICE_INFO_GET_ADAPTER_NAME = 4,
        DISPLAYCONFIG_DEVICE_INFO_SET_TARGET_PERSISTENCE = 5,
        DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_BASE_TYPE = 6,
        DISPLAYCONFIG_DEVICE_INFO_SET_SCALE = 0xFFFFFFFC,
        DISPLAYCONFIG_DEVICE_INFO_GET_SCALE = 0xFFFFFFFD,
        DISPLAYCONFIG_DEVICE_INFO_FORCE_UINT32 = 0xFFFFFFFF
    }

    /// <summary>
    /// The field order Type, Size, AdapterID, ID must stay as it is, because the struct is
    /// marshalled in sequence as the first member of every device-info request.
    /// </summary>
    internal struct DisplayConfigDeviceInfoHeader
    {
        public DisplayConfigDeviceInfoType Type;

        public uint Size;

        public LUID AdapterID;

        public uint ID;
    }

    internal struct DisplayConfigSourceScaleGet
    {
        public DisplayConfigDeviceInfoHeader Header;

        /// <summary>
        /// ScaleSettings reads these three as offsets around the recommended step and takes
        /// -MinScale as the recommended table index.
        /// </summary>
        public int MinScale;

        public int CurrentScale;

        public int MaxScale;
    }

    internal struct DisplayConfigSourceScaleSet
    {
        public DisplayConfigDeviceInfoHeader Header;

        public int Scale;
    }

    /// <summary>
    /// CharSet.Auto marshals the two strings on Windows as fixed UTF-16 buffers of 64 and 128
    /// characters, stored inline in the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct DisplayConfigTargetDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;

        public DisplayConfigTargetDeviceNameFlag Flag;

        public DisplayConfigVideoOutputTechnology OutputTechnology;

        public ushort EDIDManufactureID;

        public ushort EDIDProductCodeID;

        public uint ConnectorInstance;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string MonitorFriendlyDeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MonitorDevicePath;
    }

    /// <summary>
    /// Explicit offsets reproduce the native union: the two mode members overlap at offset 16,
    /// right after the 8-byte LUID.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct DisplayConfigModeInfo
    {
        [FieldOffset(0)]
        public DisplayConfigModeInfoType infoType;

        [FieldOffset(4)]
        public uint id;

        [FieldOffset(8)]
        public LUID adapterId;

        // select either 'targetMode' or 'sourceMode' (not both!) - further define the structure via 'infoType'
        [FieldOffset(16)]
        public DisplayConfigTargetMode targetMode;

        [FieldOffset(16)]
        public DisplayConfigSourceMode sourceMode;
    }

    [Flags()]
    internal enum DisplayConfigModeInfoType : uint
    {
        Zero = 0,
        Source = 1,
        Target = 2,
        ForceUint32 = 0xffffffff
    }

    /// <summary>
    /// One source-to-target route; sourceInfo.modeInfoIdx points into the mode array returned by
    /// the same query, or holds DISPLAYCONFIG_PATH_MODE_IDX_INVALID.
    /// </summary>
    internal struct DisplayConfigPathInfo
    {
        public DisplayConfigPathSourceInfo sourceInfo;
        public DisplayConfigPathTargetInfo targetInfo;
        public uint flags;
    }

    internal struct DisplayConfigPathSourceInfo
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        /// <summary>
        /// InUse is set when the source is part of an active path.
        /// </summary>
        public DisplayConfigSourceStatus statusFlags;
    }

    [Flags()]
    internal enum DisplayConfigPixelFormat : uint
    {
        Zero = 0,
        Pixelformat8Bpp = 1,
        Pixelformat16Bpp = 2,
        Pixelformat24Bpp = 3,
        Pixelformat32Bpp = 4,
        PixelformatNongdi = 5,
        PixelformatForceUint32 = 0xffffffff
    }

    /// <summary>
    /// A rate written as a fraction, for example 60000/1001 for a refresh rate of about 59.94 Hz.
    /// </summary>
    internal struct DisplayConfigRational
    {
        public uint Numerator;
        public uint Denominator;
    }

    [Flags()]
    internal enum DisplayConfigRotation : uint
    {
        Zero = 0,
        Identity = 1,
        Rotate90 = 2,
        Rotate180 = 3,
        Rotate270 = 4,
        ForceUint32 = 0xffffffff
    }

    [Flags()]
    internal enum DisplayConfigScaling : uint
    {
        Zero = 0,
        Identity = 1,
        Centered = 2,
        Stretched = 3,
        Aspectratiocenteredmax = 4,
        Custom = 5,
        Preferred = 128,
        ForceUint32 = 0xffffffff
    }

    [Flags()]
    internal enum DisplayConfigScanLineOrdering : uint
    {
        Unspecified = 0,
        Progressive = 1,
        Interlaced = 2,
        /// <summary>
        /// An alias with the same value 2 as Interlaced, so the two names compare equal.
        /// </summary>
        InterlacedUpperfieldfirst = Interlaced,
        InterlacedLowerfieldfirst = 3,
        ForceUint32 = 0xffffffff
    }

    internal struct DisplayConfigSourceMode
    {
        public uint width;
        public uint height;
        public DisplayConfigPixelFormat pixelFormat;
        /// <summary>
        /// Position of the source's top-left corner in desktop coordinates.
        /// </summary>
        public PointL position;
    }

    [Flags()]
    internal enum DisplayConfigSourceStatus : int
    {
        Zero = 0,
        InUse = 1
    }

    internal struct DisplayConfigTargetDeviceNameFlag
    {
        public uint Value;
    }

    internal struct DisplayConfigTargetMode
    {
        public DisplayConfigVideoSignalInfo targetVideoSignalInfo;
    }

    internal struct DisplayConfigTargetPreferredMode
    {
        public DisplayConfigDeviceInfoHeader Header;

        public uint Width;

        public uint Height;

        private DisplayConfigTargetMode TargetMode;
    }

    [Flags()]
    internal enum DisplayConfigTargetStatus : uint
    {
        Zero = 0,
        InUse = 1,
        FORCIBLE = 2,
        ForcedAvailabilityBoot = 4,
        ForcedAvailabilityPath = 8,
        ForcedAvailabilitySystem = 16,
    }

    [Flags()]
    internal enum DisplayConfigTopologyId : uint
    {
        Zero = 0x00000000,
        Internal = 0x00000001,
        Clone = 0x00000002,
        /// <summary>
        /// Values of this type come back through QueryDisplayConfig's topology argument; Extend is
        /// the one where the desktop spans several displays.
        /// </summary>
        Extend = 0x00000004,
        External = 0x00000008,
        ForceUint32 = 0xFFFFFFFF
    }

    [Flags()]
    internal enum DisplayConfigVideoOutputTechnology : uint
    {
        /// <summary>
        /// Other and ForceUint32 share the value 0xffffffff, so they compare equal; Internal sets
        /// only the high bit.
        /// </summary>
        Other = 0xffffffff,
        Hd15 = 0,
        Svideo = 1,
        CompositeVideo = 2,
        ComponentVideo = 3,
        Dvi = 4,
        Hdmi = 5,
        Lvds = 6,
        DJpn = 8,
        Sdi = 9,
        DisplayportExternal = 10,
        DisplayportEmbedded = 11,
        UdiExternal = 12,
        UdiEmbedded = 13,
        Sdtvdongle = 14,
        Miracast = 15,
        IndirectWired = 16,
        IndirectVirtual = 17,
        DisplayPortUsbTunnel = 18,
        Internal = 0x80000000,
        ForceUint32 = 0xFFFFFFFF
    }

    [Flags()]
    internal enum ChangeDisplaySettingsFlags : uint
    {
        CDS_NONE = 0,
        /// <summary>
        /// CDS_UPDATEREGISTRY keeps the change across restarts, CDS_TEST only checks whether the
        /// mode would work, and CDS_NORESET records the change so a later call applies it.
        /// </summary>
        CDS_UPDATEREGISTRY = 0x00000001,
        CDS_TEST = 0x00000002,
        CDS_FULLSCREEN = 0x00000004,
        CDS_GLOBAL = 0x00000008,
        CDS_SET_PRIMARY = 0x00000010,
        CDS_VIDEOPARAMETERS = 0x00000020,
        CDS_ENABLE_UNSAFE_MODES = 0x00000100,
        CDS_DISABLE_UNSAFE_MODES = 0x00000200,
        CDS_RESET = 0x40000000,
        CDS_RESET_EX = 0x20000000,
        CDS_NORESET = 0x10000000
    }

    [Flags()]
    internal enum Fields : uint
    {
        /// <summary>
        /// Bits for DEVMODE's field mask that name which of its members a change should use; for
        /// example, a resolution change sets DM_PELSWIDTH and DM_PELSHEIGHT.
        /// </summary>
        DM_POSITION = 0x00000020,
        DM_BITSPERPEL = 0x00040000,
        DM_PELSWIDTH = 0x00080000,
        DM_PELSHEIGHT = 0x00100000,
        DM_DISPLAYFLAGS = 0x00200000,
        DM_DISPLAYFREQUENCY = 0x00400000
    }

    internal struct DisplayConfigTargetBaseType
    {
        public DisplayConfigDeviceInfoHeader Header;

        public DisplayConfigVideoOutputTechnology OutputTechnology;
    }

    internal struct DisplayConfig2DRegion
    {
        public uint cx;

        public uint cy;
    }

    /// <summary>
    /// Each query chooses one of AllPaths, OnlyActivePaths or DatabaseCurrent, and the same value
    /// must go to GetDisplayConfigBufferSizes and QueryDisplayConfig so that the counts match.
    /// </summary>
    [Flags()]
    internal enum QueryDisplayFlags : uint
    {
        Zero = 0,
        AllPaths = 1,
        OnlyActivePaths = 2,
        DatabaseCurrent = 4
    }

    [Flags()]
    internal enum SdcFlags : uint
    {
        Zero = 0x00000000,
        TopologyInternal = 0x00000001,
        TopologyClone = 0x00000002,
        TopologyExtend = 0x00000004,
        TopologyExternal = 0x00000008,
        TopologySupplied = 0x00000010,
        UseSuppliedDisplayConfig = 0x00000020,
        /// <summary>
        /// Validate only tests the configuration, while Apply makes it take effect.
        /// </summary>
        Validate = 0x00000040,
        Apply = 0x00000080,
        NoOptimization = 0x00000100,
        /// <summary>
        /// SaveToDatabase stores the applied setup so that it is used again for the same set of
        /// displays.
        /// </summary>
        SaveToDatabase = 0x00000200,
        AllowChanges = 0x00000400,
        PathPersistIfRequired = 0x00000800,
        ForceModeEnumeration = 0x00001000,
        AllowPathOrderChanges = 0x00002000,
        /// <summary>
        /// Combines the four topology bits, giving 0x0000000F.
        /// </summary>
        UseDatabaseCurrent = TopologyInternal | TopologyClone | TopologyExtend | TopologyExternal
    }

    internal struct PointL
    {
        public int x;
        public int y;
    }

    internal enum DisplayError
    {
        ErrorSuccess = 0
    }

    /// <summary>
    /// Return values of ChangeDisplaySettings and ChangeDisplaySettingsEx.
    /// </summary>
    internal enum DisplayChangeResult
    {
        DISP_CHANGE_SUCCESSFUL = 0,
        DISP_CHANGE_FAILED = -1,
        DISP_CHANGE_BADMODE = -2
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct DisplayConfigSourceDeviceName
    {
        public DisplayConfigDeviceInfoHeader Header;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NativeDisplay.CCHDEVICENAME)]
        public string ViewGdiDeviceName;
    }

    internal struct DisplayConfigPathTargetInfo
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public DisplayConfigVideoOutputTechnology outputTechnology;
        public DisplayConfigRotation rotation;
        public DisplayConfigScaling scaling;
        public DisplayConfigRational refreshRate;
        public DisplayConfigScanLineOrdering scanLineOrdering;
        public bool targetAvailable;
        public DisplayConfigTargetStatus statusFlags;
    }

    internal struct DisplayConfigVideoSignalInfo
    {
        public ulong pixelRate;
        public DisplayConfigRational hSyncFreq;
        public DisplayConfigRational vSyncFreq;
        public DisplayConfig2DRegion activeSize;
        public DisplayConfig2DRegion totalSize;
        public uint videoStandard;
        public DisplayConfigScanLineOrdering scanLineOrdering;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct DISPLAY_DEVICE
    {
        public int cb;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NativeDisplay.CCHDEVICENAME)]
        public string DeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;

        public uint StateFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    /// <summary>
    /// The display form of the native DEVMODE; the union after dmFields holds the position and
    /// orientation members that displays use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NativeDisplay.CCHDEVICENAME)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NativeDisplay.CCHFORMNAME)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}

/*
 * Builds a list of active Windows displays from the CCD display configuration: QueryActivePaths
 * fetches the path and mode arrays, GetMonitors keeps active paths whose source mode is valid, and
 * the two name helpers add a friendly name and connector type. Geometry comes from the source
 * mode's desktop position and size, and the origin monitor is marked primary. Results are sorted
 * primary-first then by X, and indexes are assigned only after sorting. Any failure, including a
 * non-Windows host or a thrown exception, yields an empty list.
 */
using System.Runtime.InteropServices;
using RALBENOR.Rendering.Models;

namespace RALBENOR.Rendering.Utils.Windows;

/// <summary>
/// Enumerate Windows monitors in their logical desktop coordinate
/// space via the CCD APIs (<c>QueryDisplayConfig</c>) in <c>user32.dll</c>.
/// The position of each active path's source mode
/// (<c>DISPLAYCONFIG_SOURCE_MODE.position</c>) gives the monitor's
/// placement on the desktop.
/// </summary>
public static class MonitorEnumerator
{
    #region P/Invoke

    private const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;
    private const int ERROR_SUCCESS = 0;
    private const int ERROR_INSUFFICIENT_BUFFER = 122;
    /// <summary>
    /// Caps QueryActivePaths at five size-then-query rounds before it gives up and returns false.
    /// </summary>
    private const int MaxQueryRetries = 5;

    // Path/mode-info flags we test.
    private const uint DISPLAYCONFIG_PATH_ACTIVE = 0x00000001;
    /// <summary>
    /// Sentinel in modeInfoIdx meaning the path has no mode entry; GetMonitors skips such paths.
    /// </summary>
    private const uint DISPLAYCONFIG_PATH_MODE_IDX_INVALID = 0xFFFFFFFF;

    private const uint DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;

    private const uint DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED = 11;
    private const uint DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED = 13;
    /// <summary>
    /// This value and the two embedded constants are the only connector types mapped to
    /// DisplayKind.Builtin; every other value, including the failure value from TryGetTargetName,
    /// maps to External.
    /// </summary>
    private const uint DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL = 0x80000000;

    [DllImport("user32.dll", EntryPoint = "GetDisplayConfigBufferSizes")]
    private static extern int GetDisplayConfigBufferSizes(
        uint flags,
        out uint numPathArrayElements,
        out uint numModeInfoArrayElements);

    [DllImport("user32.dll", EntryPoint = "QueryDisplayConfig")]
    private static extern int QueryDisplayConfig(
        uint flags,
        ref uint numPathArrayElements,
        [Out] DISPLAYCONFIG_PATH_INFO[] pathInfoArray,
        ref uint numModeInfoArrayElements,
        [Out] DISPLAYCONFIG_MODE_INFO[] modeInfoArray,
        IntPtr currentTopologyId);

    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME deviceName);

    [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME deviceName);

    #endregion

    /// <summary>
    ///     Get information about all currently-connected displays,
    ///     sorted with the primary monitor first, then by left X
    ///     coordinate.
    /// </summary>
    public static List<MonitorInfo> GetMonitors()
    {
        // Guards the user32 P/Invokes so they are only reached on Windows.
        if (!OperatingSystem.IsWindows())
            return [];

        try
        {
            // A false result means the sizes query failed, the query failed with an error other
            // than ERROR_INSUFFICIENT_BUFFER, or every retry ran out.
            if (!QueryActivePaths(out var paths, out var modes))
                return [];

            var list = new List<MonitorInfo>(paths.Length);
            foreach (var path in paths)
            {
                if ((path.flags & DISPLAYCONFIG_PATH_ACTIVE) == 0)
                    continue;

                var modeIdx = path.sourceInfo.modeInfoIdx;
                // Rejects both the sentinel and any index past the trimmed mode array, so
                // modes[modeIdx] cannot go out of bounds.
                if (modeIdx == DISPLAYCONFIG_PATH_MODE_IDX_INVALID ||
                    modeIdx >= (uint)modes.Length)
                    continue;

                var sourceMode = modes[modeIdx];
                // The union is only read as a source mode after infoType confirms that overlay is
                // the valid one.
                if (sourceMode.infoType != DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE)
                    continue;

                var srcMode = sourceMode.mode.sourceMode;
                var px = srcMode.position.x;
                var py = srcMode.position.y;
                var pw = (int)srcMode.width;
                var ph = (int)srcMode.height;
                // The desktop origin belongs to the primary monitor, so a source at (0, 0) is
                // treated as primary.
                var isPrimary = px == 0 && py == 0;

                var (deviceName, outputTechnology) =
                    TryGetTargetName(path.targetInfo.adapterId, path.targetInfo.id);
                // Falls back first to the GDI source name, then to a numbered label built from how
                // many monitors were already added; if two were added before this one, it gets
                // "Display 3".
                if (string.IsNullOrWhiteSpace(deviceName))
                    deviceName = TryGetSourceName(path.sourceInfo.adapterId, path.sourceInfo.id)
                                 ?? $"Display {list.Count + 1}";

                var kind = outputTechnology switch
                {
                    DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL => DisplayKind.Builtin,
                    DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED => DisplayKind.Builtin,
                    DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED => DisplayKind.Builtin,
                    _ => DisplayKind.External
                };

                // Index is a placeholder here and is overwritten once the final order is known.
                list.Add(new MonitorInfo(
                    Index: 0,
                    Name: deviceName,
                    Width: pw,
                    Height: ph,
                    X: px,
                    Y: py,
                    IsPrimary: isPrimary,
                    Kind: kind));
            }

            // OrderByDescending on a bool puts true first. For example, monitors at X = 2560, 0
            // (primary) and -1920 sort to 0, -1920, 2560.
            var sorted = list
                .OrderByDescending(m => m.IsPrimary)
                .ThenBy(m => m.X)
                .ToList();
            // Records are immutable, so each entry is replaced with a copy carrying its sorted
            // position; in the example, the indexes become 0, 1 and 2.
            for (var i = 0; i < sorted.Count; i++)
                sorted[i] = sorted[i] with { Index = i };
            return sorted;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    ///     Query both topology & display-mode buffers, retrying briefly
    ///     on the unusual ERROR_INSUFFICIENT_BUFFER race where the
    ///     monitor configuration changed between our size query and
    ///     the follow-up.
    /// </summary>
    private static bool QueryActivePaths(
        out DISPLAYCONFIG_PATH_INFO[] paths,
        out DISPLAYCONFIG_MODE_INFO[] modes)
    {
        // The out parameters are set to empty arrays up front so every false return leaves them
        // non-null.
        paths = [];
        modes = [];

        for (var attempt = 0; attempt < MaxQueryRetries; attempt++)
        {
            var rc = GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS,
                out var pathCount, out var modeCount);
            if (rc != ERROR_SUCCESS)
                return false;

            var pathBuf = new DISPLAYCONFIG_PATH_INFO[pathCount];
            var modeBuf = new DISPLAYCONFIG_MODE_INFO[modeCount];
            // The counts are passed by ref: they go in as buffer capacities and come back as the
            // number of elements actually written.
            rc = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS,
                ref pathCount, pathBuf, ref modeCount, modeBuf, IntPtr.Zero);

            if (rc == ERROR_SUCCESS)
            {
                // Trims the buffers to the counts written, so modes.Length is the real bound that
                // GetMonitors checks indexes against.
                if (pathCount < (uint)pathBuf.Length)
                    Array.Resize(ref pathBuf, (int)pathCount);
                if (modeCount < (uint)modeBuf.Length)
                    Array.Resize(ref modeBuf, (int)modeCount);
                paths = pathBuf;
                modes = modeBuf;
                return true;
            }

            // ERROR_INSUFFICIENT_BUFFER means the configuration grew between the two calls, so the
            // loop asks for fresh sizes; any other error ends the query.
            if (rc != ERROR_INSUFFICIENT_BUFFER)
                return false;
            // Fall through and retry.
        }

        return false;
    }

    /// <summary>
    /// Returns an empty name when the lookup fails or the friendly name is null; an empty name
    /// makes GetMonitors fall back to TryGetSourceName.
    /// </summary>
    private static (string Name, uint OutputTechnology) TryGetTargetName(LUID adapterId, uint targetId)
    {
        var info = new DISPLAYCONFIG_TARGET_DEVICE_NAME
        {
            header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                type = DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                size = (uint)Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                adapterId = adapterId,
                id = targetId
            }
        };

        if (DisplayConfigGetDeviceInfo(ref info) != ERROR_SUCCESS)
            return (string.Empty, DISPLAYCONFIG_PATH_MODE_IDX_INVALID);
        return (info.monitorFriendlyDeviceName ?? string.Empty, info.outputTechnology);
    }

    private static string? TryGetSourceName(LUID adapterId, uint sourceId)
    {
        var info = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
        {
            header = new DISPLAYCONFIG_DEVICE_INFO_HEADER
            {
                type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                adapterId = adapterId,
                id = sourceId
            }
        };

        if (DisplayConfigGetDeviceInfo(ref info) != ERROR_SUCCESS)
            return null;
        // A blank GDI name is reported as null so the caller's ?? fallback applies.
        return string.IsNullOrWhiteSpace(info.viewGdiDeviceName)
            ? null
            : info.viewGdiDeviceName;
    }

    #region Native structures

    private struct DISPLAYCONFIG_2DREGION
    {
        public uint cx;
        public uint cy;
    }

    private struct DISPLAYCONFIG_DESKTOP_IMAGE_INFO
    {
        public POINTL pathSourceSize;
        public RECTL desktopImageRegion;
        public RECTL desktopImageClip;
    }

    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    private struct DISPLAYCONFIG_MODE_INFO
    {
        public uint infoType;
        public uint id;
        public LUID adapterId;
        public DISPLAYCONFIG_MODE_INFO_UNION mode;
    }

    /// <summary>
    /// All three overlays start at offset 0, so the union takes the size of its largest member;
    /// this keeps each mode array element the same stride as the native array.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct DISPLAYCONFIG_MODE_INFO_UNION
    {
        [FieldOffset(0)]
        public DISPLAYCONFIG_TARGET_MODE targetMode;

        [FieldOffset(0)]
        public DISPLAYCONFIG_SOURCE_MODE sourceMode;

        [FieldOffset(0)]
        public DISPLAYCONFIG_DESKTOP_IMAGE_INFO desktopImageInfo;
    }

    private struct DISPLAYCONFIG_PATH_INFO
    {
        public DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
        public DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
        public uint flags;
    }

    private struct DISPLAYCONFIG_PATH_SOURCE_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint statusFlags;
    }

    private struct DISPLAYCONFIG_PATH_TARGET_INFO
    {
        public LUID adapterId;
        public uint id;
        public uint modeInfoIdx;
        public uint outputTechnology;
        public uint rotation;
        public uint scaling;
        public DISPLAYCONFIG_RATIONAL refreshRate;
        public uint scanLineOrdering;
        public int targetAvailable;
        public uint statusFlags;
    }

    private struct DISPLAYCONFIG_RATIONAL
    {
        public uint Numerator;
        public uint Denominator;
    }

    /// <summary>
    /// With the Unicode char set, ByValTStr with SizeConst = 32 marshals as an inline buffer of 32
    /// UTF-16 characters rather than as a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string viewGdiDeviceName;
    }

    private struct DISPLAYCONFIG_SOURCE_MODE
    {
        public uint width;
        public uint height;
        public uint pixelFormat;
        public POINTL position;
    }

    /// <summary>
    /// The two inline string buffers (64 and 128 UTF-16 characters) make up most of the size that
    /// TryGetTargetName passes in the header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string monitorFriendlyDeviceName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string monitorDevicePath;
    }

    private struct DISPLAYCONFIG_TARGET_MODE
    {
        public DISPLAYCONFIG_VIDEO_SIGNAL_INFO targetVideoSignalInfo;
    }

    private struct DISPLAYCONFIG_VIDEO_SIGNAL_INFO
    {
        public ulong pixelRate;
        public DISPLAYCONFIG_RATIONAL hSyncFreq;
        public DISPLAYCONFIG_RATIONAL vSyncFreq;
        public DISPLAYCONFIG_2DREGION activeSize;
        public DISPLAYCONFIG_2DREGION totalSize;
        public uint videoStandard;
        public uint scanLineOrdering;
    }

    /// <summary>
    /// Identifies the adapter; it is copied from the path info into the device-info header so the
    /// name lookup targets the same adapter.
    /// </summary>
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    private struct POINTL
    {
        public int x;
        public int y;
    }

    private struct RECTL
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    #endregion
}

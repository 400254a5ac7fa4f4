using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;

namespace RALBENOR.Output.Usb.Platform;

/// <summary>
/// Watches for USB device arrivals and removals on Windows using the
/// Configuration Manager API and <c>CM_Register_Notification</c>.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Start"/> registers one notification for the USB device interface
/// class and one for the COM port interface class. Windows invokes the callbacks
/// on a <c>cfgmgr32.dll</c> worker thread.
/// </para>
/// <para>
/// A USB arrival from a surfaced vendor is cached and reported once the device
/// (or one of its children) exposes a COM port interface. A USB removal is
/// reported immediately. <see cref="Refresh"/> reports every surfaced device
/// that is currently attached.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class WindowsUsbDeviceWatcher : IUsbDeviceWatcher, IDisposable
{
    // ----- CM_NOTIFY_FILTER layout -----
    private const int NotifyFilterSize = 416;
    private const int NotifyFilterFlagsOffset = 4;
    private const int NotifyFilterTypeOffset = 8;
    private const int NotifyFilterReservedOffset = 12;
    private const int NotifyFilterClassGuidOffset = 16;
    private const int GuidByteLength = 16;
    private const int CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE = 0;

    // ----- CM_NOTIFY_EVENT_DATA layout -----
    private const int NotifyEventSymbolicLinkOffset = 24;

    // ----- CM_NOTIFY_ACTION values -----
    private const uint CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL = 0;
    private const uint CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL = 1;

    // ----- CONFIGRET values we inspect -----
    private const uint CR_SUCCESS = 0;

    // ----- CM_Locate_DevNode flags -----
    private const uint CmLocateDevnodeNormal = 0;

    // ----- Device property type for DEVPROP_TYPE_STRING -----
    private const uint DevpropTypeString = 0x00000012;

    // ----- DEVPKEY_Device_BusReportedDeviceDesc property id -----
    private const uint BusReportedDeviceDescPid = 4;

    private const uint PropertyBufferSize = 512;

    private const int MaxParentHops = 4;

    // ----- Vendor IDs whose devices are surfaced -----
    private const ushort FtdiVendorId = 0x0403;
    private const ushort SecondaryVendorId = 0x16C0;

    // ----- Registry location of a device's port name (placeholders) -----
    private const string DeviceRegistryKeyPrefix = "DEVICE_REGISTRY_KEY_PREFIX\\";
    private const string DeviceRegistryKeySuffix = "\\DEVICE_PARAMETERS_KEY";
    private const string PortNameValueName = "PORT_NAME_VALUE";

    // ----- GUID_DEVINTERFACE_USB_DEVICE -----
    // {A5DCBF10-6530-11D2-901F-00C04FB951ED}
    private static readonly Guid UsbDeviceInterfaceGuid = new(
        0xA5DCBF10, 0x6530, 0x11D2,
        0x90, 0x1F, 0x00, 0xC0, 0x4F, 0xB9, 0x51, 0xED);

    /// <summary>
    /// Same class as <see cref="UsbDeviceInterfaceGuid"/>; not read-only because
    /// <c>CM_Get_Device_Interface_List</c> takes it by reference.
    /// </summary>
    private static Guid usbDeviceListGuid = new(
        0xA5DCBF10, 0x6530, 0x11D2,
        0x90, 0x1F, 0x00, 0xC0, 0x4F, 0xB9, 0x51, 0xED);

    /// <summary>
    /// Native <c>GUID_DEVINTERFACE_COMPORT</c>.
    /// </summary>
    internal static readonly Guid ComPortInterfaceGuid = new(
        0x86E0D1E0, 0x8089, 0x11D0,
        0x9C, 0xE4, 0x08, 0x00, 0x3E, 0x30, 0x1F, 0x73);

    private IntPtr _usbNotifyHandle;
    private IntPtr _portNotifyHandle;
    private CmNotifyCallback? _usbCallback;
    private CmNotifyCallback? _portCallback;
    private volatile bool _isDisposed;

    /// <summary>
    /// USB devices that have arrived but whose COM port is not yet reported,
    /// keyed by device instance ID, case-insensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, CachedUsb> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public event Action<UsbDeviceEvent>? DeviceEvent;

    /// <inheritdoc />
    public void Start()
    {
        // Snapshot first so a Register failure still leaves us with usable initial state.
        Refresh();

        // The delegate is stored in a field so the garbage collector cannot reclaim it while the
        // native side still holds the callback pointer; dropping the field would crash on a later
        // notification.
        _usbCallback = OnDeviceInterfaceNotify;
        RegisterOne(UsbDeviceInterfaceGuid, _usbCallback, out _usbNotifyHandle);
        _portCallback = OnPortInterfaceNotify;
        RegisterOne(ComPortInterfaceGuid, _portCallback, out _portNotifyHandle);
    }

    /// <summary>
    /// Registers a single interface-GUID watcher with <c>CM_Register_Notification</c>.
    /// </summary>
    /// <param name="interfaceGuid">Interface GUID to watch (USB device or COM port).</param>
    /// <param name="callback">Notify handler for arrival / removal actions.</param>
    /// <param name="notifyHandle">Cfgmgr notify handle on success; zero otherwise.</param>
    /// <returns>Cfgmgr CONFIGRET (zero on success).</returns>
    internal static unsafe uint RegisterOne(
        Guid interfaceGuid,
        CmNotifyCallback callback,
        out IntPtr notifyHandle)
    {
        notifyHandle = IntPtr.Zero;
        IntPtr filterPtr = Marshal.AllocHGlobal(NotifyFilterSize);
        try
        {
            // The whole struct is zeroed first so every field not written below is zero, as the
            // native filter layout expects for unused members.
            new Span<byte>((void*)filterPtr, NotifyFilterSize).Clear();

            // The first field is the structure size, which the native API checks against its own
            // layout; 416 bytes must match the native struct exactly.
            Marshal.WriteInt32(filterPtr, 0, NotifyFilterSize);
            Marshal.WriteInt32(filterPtr, NotifyFilterFlagsOffset, 0);
            Marshal.WriteInt32(filterPtr, NotifyFilterTypeOffset, CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE);
            Marshal.WriteInt32(filterPtr, NotifyFilterReservedOffset, 0);

            // Guid.ToByteArray yields the native GUID byte order (first three fields
            // little-endian), so the bytes can be copied straight into the filter.
            byte[] guidBytes = interfaceGuid.ToByteArray();
            Marshal.Copy(guidBytes, 0, filterPtr + NotifyFilterClassGuidOffset, GuidByteLength);

            return CM_Register_Notification(filterPtr, IntPtr.Zero, callback, out notifyHandle);
        }
        finally
        {
            // The filter is only read during the call, so freeing it right after registration is
            // enough; the returned handle does not refer to it.
            Marshal.FreeHGlobal(filterPtr);
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// Enumerates every present USB device interface and raises an Arrival event
    /// for each one whose vendor ID is surfaced.
    /// </remarks>
    public void Refresh()
    {
        try
        {
            // CM_Get_Device_Interface_List_Size returns 1 for an empty list
            // (the list is terminated by a single wide null), not 0.
            if (CM_Get_Device_Interface_List_Size(
                    out uint listLength,
                    ref usbDeviceListGuid,
                    null,
                    0) != CR_SUCCESS
                    || listLength <= 1)
            {
                return;
            }

            char[] buffer = new char[listLength];
            if (CM_Get_Device_Interface_List(
                    ref usbDeviceListGuid,
                    null,
                    buffer,
                    listLength,
                    0) != CR_SUCCESS)
            {
                return;
            }

            // The buffer is a sequence of NUL-terminated UTF-16 strings,
            // ending with an extra NUL terminator.
            int start = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != '\0')
                    continue;

                if (i == start)
                    break; // Double-NUL = end of array

                string rawSymlink = new(buffer, start, i - start);
                start = i + 1;

                string? symbolicLink = ValidateSymbolicLink(rawSymlink);
                if (symbolicLink is null
                    || !TryGetVidPidFromSymbolicLinkKey(symbolicLink, out ushort vid, out ushort pid))
                {
                    continue;
                }

                if (vid != FtdiVendorId && vid != SecondaryVendorId)
                    continue;

                string iInstance = ExtractIInstance(symbolicLink);
                string productName = ReadProductNameForSymlink(symbolicLink) ?? "";
                string portName = ReadPortNameForDevice(symbolicLink) ?? "";
                string portPath = ReadPortInterfaceForDevice(symbolicLink) ?? "";
                DeviceEvent?.Invoke(new UsbDeviceEvent(
                    vid,
                    pid,
                    productName,
                    iInstance,
                    portName,
                    UsbDeviceEventType.Attached,
                    portPath));
            }
        }
        catch (Exception)
        {
            // Transient enumeration hiccup.
        }
    }

    /// <summary>
    /// Native callback for USB device interface notifications, invoked from the
    /// <c>cfgmgr32.dll</c> notification thread.
    /// </summary>
    /// <remarks>
    /// Arrivals are cached on the thread pool and reported once a COM port is
    /// available; removals are reported inline.
    /// </remarks>
    internal uint OnDeviceInterfaceNotify(
        IntPtr handle,
        IntPtr context,
        uint action,
        IntPtr eventData,
        uint eventLen)
    {
        if (_isDisposed)
        {
            return CR_SUCCESS;
        }

        try
        {
            if (action != CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL
                && action != CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL)
            {
                return CR_SUCCESS;
            }

            // The symbolic link is an inline NUL-terminated UTF-16 string starting 24 bytes into
            // the event data, after the header fields.
            string? rawSymlink = Marshal.PtrToStringUni(
                eventData + NotifyEventSymbolicLinkOffset);
            if (string.IsNullOrEmpty(rawSymlink))
            {
                return CR_SUCCESS;
            }

            string? stripped = ValidateSymbolicLink(rawSymlink);
            if (stripped is null)
            {
                return CR_SUCCESS;
            }

            if (!TryGetVidPidFromSymbolicLinkKey(stripped, out ushort vid, out ushort pid))
            {
                return CR_SUCCESS;
            }

            if (vid != FtdiVendorId && vid != SecondaryVendorId)
            {
                return CR_SUCCESS;
            }

            if (action == CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL)
            {
                // Arrival work is moved to the thread pool because it walks the device tree and
                // registry, which would otherwise block the native notification thread.
                ThreadPool.QueueUserWorkItem(
                    static state => state.Watcher.StoreEventToCache(state.Key, state.Vid, state.Pid),
                    (Watcher: this, Key: stripped, Vid: vid, Pid: pid),
                    preferLocal: false);
            }
            else
            {
                // A removal drops any pending cache entry so a port arriving later cannot report a
                // device that is already gone.
                _cache.TryRemove(stripped, out _);
                string iInstance = ExtractIInstance(stripped);
                // Only vendor, product and instance are known at removal, so product name, port
                // name and port path are reported empty.
                DeviceEvent?.Invoke(new UsbDeviceEvent(
                    vid,
                    pid,
                    "",
                    iInstance,
                    "",
                    UsbDeviceEventType.Detached,
                    ""));
            }
        }
        catch (Exception)
        {
            // Don't fail notification.
        }

        return CR_SUCCESS;
    }

    /// <summary>
    /// Caches an arrived USB device and reports it if its COM port is already present.
    /// </summary>
    private void StoreEventToCache(string symlink, ushort vid, ushort pid)
    {
        if (_isDisposed)
        {
            return;
        }

        try
        {
            // The entry is stored before checking for a port, so a port notification that races
            // this work still finds the device in the cache.
            _cache[symlink] = new CachedUsb(vid, pid);
            EmitArrivalWhenPortReady(symlink);
        }
        catch (Exception)
        {
            // Ignore failures on the thread pool.
        }
    }

    /// <summary>
    /// Reports a cached device as arrived once it exposes a COM port interface,
    /// removing it from the cache.
    /// </summary>
    /// <param name="symbolicLink">Device instance ID of the cached device.</param>
    private void EmitArrivalWhenPortReady(string symbolicLink)
    {
        // The ContainsKey test only avoids work; TryRemove below decides the winner, so two
        // threads racing for the same device report it at most once.
        if (_isDisposed || !_cache.ContainsKey(symbolicLink))
        {
            return;
        }

        string portPath = ReadPortInterfaceForDevice(symbolicLink) ?? "";
        if (portPath.Length == 0)
        {
            return;
        }

        // If another thread removed the entry after the port check, this call returns without
        // reporting, which keeps each arrival reported once.
        if (!_cache.TryRemove(symbolicLink, out CachedUsb cached))
        {
            return;
        }

        string iInstance = ExtractIInstance(symbolicLink);
        string productName = ReadProductNameForSymlink(symbolicLink) ?? "";
        string portName = ReadPortNameForDevice(symbolicLink) ?? "";
        DeviceEvent?.Invoke(new UsbDeviceEvent(
            cached.VID,
            cached.PID,
            productName,
            iInstance,
            portName,
            UsbDeviceEventType.Attached,
            portPath));
    }

    /// <summary>
    /// Native callback for COM port interface notifications. Only arrivals are
    /// handled, and only while some USB device is waiting for its port.
    /// </summary>
    private uint OnPortInterfaceNotify(
        IntPtr handle,
        IntPtr context,
        uint action,
        IntPtr eventData,
        uint eventLen)
    {
        if (_isDisposed || action != CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL)
        {
            return CR_SUCCESS;
        }

        try
        {
            // With nothing waiting for a port there is no device to match, so the notification is
            // ignored without reading its data.
            if (_cache.IsEmpty)
            {
                return CR_SUCCESS;
            }

            string? rawSymlink = Marshal.PtrToStringUni(
                eventData + NotifyEventSymbolicLinkOffset);
            if (string.IsNullOrEmpty(rawSymlink))
            {
                return CR_SUCCESS;
            }

            string? stripped = ValidateSymbolicLink(rawSymlink);
            if (stripped is null)
            {
                return CR_SUCCESS;
            }

            ThreadPool.QueueUserWorkItem(
                static state => state.Watcher.OnPortArrived(state.Key),
                (Watcher: this, Key: stripped),
                preferLocal: false);
        }
        catch (Exception)
        {
            // Don't fail notification.
        }

        return CR_SUCCESS;
    }

    /// <summary>
    /// Matches an arrived COM port to a cached USB device, either directly or
    /// through one of its ancestors, and reports that device.
    /// </summary>
    private void OnPortArrived(string portInstanceId)
    {
        if (_isDisposed)
        {
            return;
        }

        try
        {
            if (_cache.ContainsKey(portInstanceId))
            {
                EmitArrivalWhenPortReady(portInstanceId);
                return;
            }

            string? ancestor = FindCachedAncestor(portInstanceId);
            if (ancestor != null)
            {
                EmitArrivalWhenPortReady(ancestor);
            }
        }
        catch (Exception)
        {
            // Ignore failures on the thread pool.
        }
    }

    /// <summary>
    /// Walks up to <see cref="MaxParentHops"/> parents of a device node and
    /// returns the first device instance ID held in the cache.
    /// </summary>
    private string? FindCachedAncestor(string deviceInstanceId)
    {
        if (CM_Locate_DevNode(out uint deviceInstance, deviceInstanceId, CmLocateDevnodeNormal) != CR_SUCCESS)
        {
            return null;
        }

        // The walk stops after MaxParentHops (4) parents, so a port nested deeper than four levels
        // below its USB device is never matched.
        for (int generations = 0; generations < MaxParentHops; generations++)
        {
            if (CM_Get_Parent(out uint parent, deviceInstance, 0) != CR_SUCCESS)
            {
                return null;
            }

            string? parentId = ReadDeviceInstanceId(parent);
            if (parentId == null)
            {
                return null;
            }

            if (_cache.ContainsKey(parentId))
            {
                return parentId;
            }

            deviceInstance = parent;
        }

        return null;
    }

    /// <summary>
    /// Converts a device interface symbolic link to its device instance ID.
    /// </summary>
    /// <param name="symbolicLink">Symbolic link reported by Configuration Manager.</param>
    private static string? ValidateSymbolicLink(string symbolicLink)
    {
        string result = symbolicLink;

        if (result.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            // Both the Win32 prefix "\\?\" and the NT prefix "\??\" are four characters long, so
            // one Substring(4) handles each.
            result = result.Substring(4);
        }
        else if (result.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            result = result.Substring(4);
        }

        // Strip GUID suffix:
        int guidStart = result.LastIndexOf("#{", StringComparison.Ordinal);
        if (guidStart >= 0)
        {
            result = result.Substring(0, guidStart);
        }

        // Example: "\\?\USB#VID_0403&PID_6001#A1#{a5dc...}" becomes "USB\VID_0403&PID_6001\A1"
        // after the prefix and GUID suffix are removed.
        result = result.Replace('#', '\\');

        return result.Length <= 0 ? null : result;
    }

    /// <summary>
    /// Attempts to determine VID and PID from a device instance ID.
    /// </summary>
    /// <param name="symbolicLink">Device instance ID.</param>
    /// <param name="vid">Vendor ID.</param>
    /// <param name="pid">Product ID.</param>
    /// <returns>True if VID and PID were returned.</returns>
    private static bool TryGetVidPidFromSymbolicLinkKey(
        string symbolicLink, out ushort vid, out ushort pid)
    {
        vid = 0;
        pid = 0;

        string upper = symbolicLink.ToUpperInvariant();

        const string vidToken = "VID_";
        int vidIndex = upper.IndexOf(vidToken, StringComparison.Ordinal);
        // Exactly four hex digits must follow the token; a shorter tail fails here instead of
        // throwing from AsSpan.
        if (vidIndex < 0 || vidIndex + vidToken.Length + 4 > upper.Length)
        {
            return false;
        }

        if (!ushort.TryParse(
                upper.AsSpan(vidIndex + vidToken.Length, 4),
                NumberStyles.HexNumber,
                null, out vid))
        {
            return false;
        }

        const string pidToken = "PID_";
        // The PID search starts at the beginning of the string, not after the VID, so the first
        // "PID_" anywhere is taken.
        int pidIndex = upper.IndexOf(pidToken, StringComparison.Ordinal);
        if (pidIndex < 0 || pidIndex + pidToken.Length + 4 > upper.Length)
            return false;

        return ushort.TryParse(
            upper.AsSpan(pidIndex + pidToken.Length, 4),
            NumberStyles.HexNumber,
            null, out pid);
    }

    /// <summary>
    /// Returns the segment after the last backslash of a device instance ID.
    /// </summary>
    /// <param name="symbolicLink">Device instance ID.</param>
    /// <returns>The instance segment, or empty on failure.</returns>
    private static string ExtractIInstance(string symbolicLink)
    {
        int lastSeparator = symbolicLink.LastIndexOf('\\');
        // A trailing backslash leaves no segment, so the result is empty rather than an empty
        // substring past the end.
        if (lastSeparator >= 0 && lastSeparator < symbolicLink.Length - 1)
            return symbolicLink.Substring(lastSeparator + 1);

        return string.Empty;
    }

    /// <summary>
    /// Reads <c>DEVPKEY_Device_BusReportedDeviceDesc</c> for a device instance,
    /// which carries the product string reported by the device.
    /// </summary>
    /// <returns>
    /// The product name with surrounding whitespace trimmed, or
    /// <c>null</c> when the property is not present or cannot be read.
    /// </returns>
    private static string? ReadProductNameForSymlink(string symbolicLink)
    {
        try
        {
            if (CM_Locate_DevNode(out uint deviceInstance, symbolicLink, CmLocateDevnodeNormal) != CR_SUCCESS)
            {
                return null;
            }

            DevPropKey key = new()
            {
                FormatId = new Guid(
                    0x540B947E, 0x8B40, 0x45BC,
                    0xA8, 0xA2, 0x6A, 0x0B, 0x89, 0x4C, 0xBD, 0xA2),
                PropertyId = BusReportedDeviceDescPid,
            };
            uint size = PropertyBufferSize;
            IntPtr bufferNativePointer = Marshal.AllocHGlobal((int)size);
            try
            {
                // The buffer holds 512 bytes (256 UTF-16 chars); a larger property makes the call
                // fail and the name is reported as missing.
                if (CM_Get_DevNode_Property(
                        deviceInstance, ref key, out uint propertyType,
                        bufferNativePointer, ref size, 0) != CR_SUCCESS)
                {
                    return null;
                }

                if (propertyType != DevpropTypeString)
                {
                    return null;
                }

                // The string is read up to its NUL terminator, so the returned size is not needed
                // here.
                string? value = Marshal.PtrToStringUni(bufferNativePointer);
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            finally
            {
                Marshal.FreeHGlobal(bufferNativePointer);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the COM port name of a device or one of its children.
    /// </summary>
    private static string? ReadPortNameForDevice(string deviceInstanceId)
    {
        return FindOnDeviceOrChildren(deviceInstanceId, ReadPortNameFromRegistry);
    }

    /// <summary>
    /// Reads the COM port interface path of a device or one of its children.
    /// </summary>
    private static string? ReadPortInterfaceForDevice(string deviceInstanceId)
    {
        return FindOnDeviceOrChildren(deviceInstanceId, ReadComPortInterface);
    }

    /// <summary>
    /// Applies <paramref name="reader"/> to a device and then to each of its
    /// direct children until one yields a value.
    /// </summary>
    private static string? FindOnDeviceOrChildren(
        string deviceInstanceId, Func<string, string?> reader)
    {
        string? result = reader(deviceInstanceId);
        if (result != null)
        {
            return result;
        }

        try
        {
            uint ret = CM_Locate_DevNode(out uint deviceInstance, deviceInstanceId, CmLocateDevnodeNormal);
            if (ret != CR_SUCCESS)
            {
                return null;
            }

            // Only direct children are tried, via the first child and then its siblings, until
            // CM_Get_Sibling stops returning success.
            ret = CM_Get_Child(out uint child, deviceInstance, 0);
            while (ret == CR_SUCCESS)
            {
                string? childId = ReadDeviceInstanceId(child);
                if (childId != null)
                {
                    result = reader(childId);
                    if (result != null)
                    {
                        return result;
                    }
                }

                ret = CM_Get_Sibling(out child, child, 0);
            }
        }
        catch (Exception)
        {
            // Device tree changed while walking it.
        }

        return null;
    }

    /// <summary>
    /// Returns the first COM port interface path registered for a device instance.
    /// </summary>
    private static string? ReadComPortInterface(string deviceInstanceId)
    {
        try
        {
            Guid portGuid = ComPortInterfaceGuid;
            if (CM_Get_Device_Interface_List_Size(out uint length, ref portGuid, deviceInstanceId, 0) != CR_SUCCESS
                || length <= 1)
            {
                return null;
            }

            char[] buffer = new char[length];
            if (CM_Get_Device_Interface_List(ref portGuid, deviceInstanceId, buffer, length, 0) != CR_SUCCESS)
            {
                return null;
            }

            int end = Array.IndexOf(buffer, '\0');
            // Only the first path in the multi-string list is returned; an empty first entry
            // yields null.
            return end > 0 ? new string(buffer, 0, end) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the port name of a device instance from its registry parameters.
    /// </summary>
    private static string? ReadPortNameFromRegistry(string deviceInstanceId)
    {
        try
        {
            string keyPath = DeviceRegistryKeyPrefix + deviceInstanceId + DeviceRegistryKeySuffix;
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(keyPath);
            return key?.GetValue(PortNameValueName)?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the device instance ID of a device node.
    /// </summary>
    private static string? ReadDeviceInstanceId(uint deviceInstance)
    {
        try
        {
            if (CM_Get_Device_ID_Size(out uint length, deviceInstance, 0) != CR_SUCCESS || length == 0)
            {
                return null;
            }

            // The reported size leaves out the NUL terminator, so one extra char is allocated for
            // it and the string is cut back to length.
            char[] buffer = new char[(int)length + 1];
            if (CM_Get_Device_ID(deviceInstance, buffer, (uint)buffer.Length, 0) != CR_SUCCESS)
            {
                return null;
            }

            return new string(buffer, 0, (int)length);
        }
        catch
        {
            return null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        // The flag is set before unregistering so callbacks already running return early and skip
        // queuing more work.
        _isDisposed = true;
        if (_usbNotifyHandle != IntPtr.Zero)
        {
            CM_Unregister_Notification(_usbNotifyHandle);
            _usbNotifyHandle = IntPtr.Zero;
        }

        if (_portNotifyHandle != IntPtr.Zero)
        {
            CM_Unregister_Notification(_portNotifyHandle);
            _portNotifyHandle = IntPtr.Zero;
        }

        // The delegates are released only after both unregister calls, so none is reclaimed while
        // a handle can still invoke it.
        _usbCallback = null;
        _portCallback = null;
        _cache.Clear();
    }

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Locate_DevNode(out uint pdnDevInst, string? pDeviceID, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_DevNode_Property(
        uint dnDevInst,
        ref DevPropKey propertyKey,
        out uint propertyType,
        IntPtr propertyBuffer,
        ref uint propertyBufferSize,
        uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Register_Notification", CharSet = CharSet.Unicode)]
    private static extern uint CM_Register_Notification(
        IntPtr pFilter,
        IntPtr pContext,
        CmNotifyCallback pCallback,
        out IntPtr pNotifyContext);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Unregister_Notification")]
    internal static extern uint CM_Unregister_Notification(IntPtr notifyContext);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_List_SizeW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_Interface_List_Size(
        out uint pulLen,
        ref Guid interfaceClassGuid,
        string? pDeviceID,
        uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_Interface_ListW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_Interface_List(
        ref Guid interfaceClassGuid,
        string? pDeviceID,
        [Out] char[] buffer,
        uint bufferLen,
        uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
    private static extern uint CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Child")]
    private static extern uint CM_Get_Child(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Sibling")]
    private static extern uint CM_Get_Sibling(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_ID_Size")]
    private static extern uint CM_Get_Device_ID_Size(out uint pulLen, uint dnDevInst, uint ulFlags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
    private static extern uint CM_Get_Device_ID(uint dnDevInst, [Out] char[] buffer, uint bufferLen, uint ulFlags);

    private readonly record struct CachedUsb(ushort VID, ushort PID);

    private struct DevPropKey
    {
        public Guid FormatId;
        public uint PropertyId;
    }

    /// <summary>
    /// Winapi matches the native callback convention; a mismatch would corrupt the stack on each
    /// notification.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate uint CmNotifyCallback(
        IntPtr notify,
        IntPtr context,
        uint action,
        IntPtr eventData,
        uint eventDataSize);
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ClearDesk
{
    /// <summary>
    /// Windows Core Audio through COM: the device enumerator the quick controls share, switching
    /// the default output device, and the names and sessions of devices. The interfaces below are
    /// declared in their native vtable order; only the methods the program calls are used.
    /// </summary>
    internal static class CoreAudio
    {
        internal const int Render = 0;                 // EDataFlow eRender
        internal const int Multimedia = 1;             // ERole eMultimedia
        internal const uint Active = 1;                // DEVICE_STATE_ACTIVE
        internal const uint All = 23;                  // CLSCTX_ALL

        static IMMDeviceEnumerator enumerator;

        /// <summary>The MMDeviceEnumerator, made on first use.</summary>
        internal static IMMDeviceEnumerator Enumerator()
        {
            if (enumerator == null) enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
            return enumerator;
        }

        /// <summary>
        /// Makes the device the default output for media and for everything else (what the Sound
        /// settings page does) through the shell's IPolicyConfig; false when Windows refuses.
        /// </summary>
        internal static bool SetDefault(string deviceId)
        {
            object client = null;
            try
            {
                client = new PolicyConfigClient();
                var policy = (IPolicyConfig)client;
                // ERole: 0 = eConsole, 1 = eMultimedia.
                return policy.SetDefaultEndpoint(deviceId, 0) == 0 && policy.SetDefaultEndpoint(deviceId, Multimedia) == 0;
            }
            catch (Exception ex) { Program.Log(ex); return false; }
            finally { if (client != null) Marshal.ReleaseComObject(client); }
        }

        /// <summary>PKEY_Device_FriendlyName, e.g. "Speakers (Realtek(R) Audio)".</summary>
        static PROPERTYKEY FriendlyName = new PROPERTYKEY { fmtid = new Guid("a45c254e-df1c-4efd-8020-67d146a850e0"), pid = 14 };

        /// <summary>The device's friendly name, or its id when the property store has none.</summary>
        internal static string Name(IMMDevice device)
        {
            IPropertyStore store = null;
            var value = new PROPVARIANT();
            try
            {
                device.OpenPropertyStore(0, out store); // STGM_READ
                store.GetValue(ref FriendlyName, out value);
                // VT_LPWSTR
                if (value.vt == 31 && value.pointer != IntPtr.Zero) return Marshal.PtrToStringUni(value.pointer);
            }
            catch (COMException) { }
            finally
            {
                PropVariantClear(ref value);
                if (store != null) Marshal.ReleaseComObject(store);
            }
            string id; device.GetId(out id);
            return id;
        }

        /// <summary>The active output devices: id → friendly name.</summary>
        internal static List<KeyValuePair<string, string>> Outputs()
        {
            var list = new List<KeyValuePair<string, string>>();
            IMMDeviceCollection collection;
            Enumerator().EnumAudioEndpoints(Render, Active, out collection);
            try
            {
                uint count; collection.GetCount(out count);
                for (uint i = 0; i < count; i++)
                {
                    IMMDevice device; collection.Item(i, out device);
                    try { string id; device.GetId(out id); list.Add(new KeyValuePair<string, string>(id, Name(device))); }
                    finally { Marshal.ReleaseComObject(device); }
                }
            }
            finally { Marshal.ReleaseComObject(collection); }
            return list;
        }

        /// <summary>Activates one of the device's interfaces (IAudioEndpointVolume, IAudioSessionManager2, ...).</summary>
        internal static T Activate<T>(IMMDevice device) where T : class
        {
            Guid iid = typeof(T).GUID;
            object result;
            device.Activate(ref iid, All, IntPtr.Zero, out result);
            return (T)result;
        }

        /// <summary>
        /// The device's audio sessions that have not expired, as live session controls (each also
        /// answers for ISimpleAudioVolume and IAudioMeterInformation); the caller releases them.
        /// </summary>
        internal static List<IAudioSessionControl2> Sessions(IMMDevice device)
        {
            var list = new List<IAudioSessionControl2>();
            var manager = Activate<IAudioSessionManager2>(device);
            IAudioSessionEnumerator sessions = null;
            try
            {
                manager.GetSessionEnumerator(out sessions);
                int count; sessions.GetCount(out count);
                for (int i = 0; i < count; i++)
                {
                    IAudioSessionControl2 session; sessions.GetSession(i, out session);
                    list.Add(session);
                    int state; session.GetState(out state);
                    if (state == 2) { list.Remove(session); Marshal.ReleaseComObject(session); }      // AudioSessionStateExpired
                }
            }
            catch
            {
                foreach (var session in list) Marshal.ReleaseComObject(session);
                throw;
            }
            finally
            {
                if (sessions != null) Marshal.ReleaseComObject(sessions);
                Marshal.ReleaseComObject(manager);
            }
            return list;
        }

        [DllImport("ole32.dll")] static extern int PropVariantClear(ref PROPVARIANT value);
    }

    [ComImport, Guid("BCDE0395-E52F-467C-8E3D-C4579291692E")]
    internal class MMDeviceEnumerator { }

    /// <summary>CPolicyConfigClient, the shell's undocumented object behind "set as default device".</summary>
    [ComImport, Guid("870AF99C-171D-4F9E-AF0D-E63DF40C2BC9")]
    internal class PolicyConfigClient { }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PROPERTYKEY { public Guid fmtid; public int pid; }

    /// <summary>PROPVARIANT, read only for its type and pointer; sized for 64-bit processes.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct PROPVARIANT
    {
        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public IntPtr pointer;
        [FieldOffset(16)] public IntPtr reserved;
    }

    [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMDeviceEnumerator
    {
        void EnumAudioEndpoints(int flow, uint stateMask, out IMMDeviceCollection devices);
        void GetDefaultAudioEndpoint(int flow, int role, out IMMDevice device);
        void GetDevice([MarshalAs(UnmanagedType.LPWStr)] string id, out IMMDevice device);
    }

    [ComImport, Guid("0BD7A1BE-7A1A-44DB-8397-CC5392387B5E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMDeviceCollection
    {
        void GetCount(out uint count);
        void Item(uint index, out IMMDevice device);
    }

    [ComImport, Guid("D666063F-1587-4E43-81F1-B948E807363F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMDevice
    {
        void Activate(ref Guid iid, uint context, IntPtr parameters, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
        void OpenPropertyStore(uint access, out IPropertyStore store);
        void GetId([MarshalAs(UnmanagedType.LPWStr)] out string id);
    }

    [ComImport, Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyStore
    {
        void GetCount(out uint count);
        void GetAt(uint index, out PROPERTYKEY key);
        void GetValue(ref PROPERTYKEY key, out PROPVARIANT value);
    }

    [ComImport, Guid("5CDF2C82-841E-4546-9722-0CF74078229A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioEndpointVolume
    {
        void RegisterControlChangeNotify(IntPtr notify);
        void UnregisterControlChangeNotify(IntPtr notify);
        void GetChannelCount(out uint count);
        void SetMasterVolumeLevel(float db, ref Guid context);
        void SetMasterVolumeLevelScalar(float level, ref Guid context);
        void GetMasterVolumeLevel(out float db);
        void GetMasterVolumeLevelScalar(out float level);
        void SetChannelVolumeLevel(uint channel, float db, ref Guid context);
        void SetChannelVolumeLevelScalar(uint channel, float level, ref Guid context);
        void GetChannelVolumeLevel(uint channel, out float db);
        void GetChannelVolumeLevelScalar(uint channel, out float level);
        void SetMute([MarshalAs(UnmanagedType.Bool)] bool mute, ref Guid context);
        void GetMute([MarshalAs(UnmanagedType.Bool)] out bool mute);
    }

    [ComImport, Guid("77AA99A0-1BD6-484F-8BC7-2C654C9A9B6F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioSessionManager2
    {
        // IAudioSessionManager
        void GetAudioSessionControl(IntPtr session, uint flags, out IAudioSessionControl2 control);
        void GetSimpleAudioVolume(IntPtr session, uint flags, out ISimpleAudioVolume volume);
        // IAudioSessionManager2
        void GetSessionEnumerator(out IAudioSessionEnumerator sessions);
    }

    [ComImport, Guid("E2F5BB11-0570-40CA-ACDD-3AA01277DEE8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioSessionEnumerator
    {
        void GetCount(out int count);
        void GetSession(int index, out IAudioSessionControl2 session);
    }

    /// <summary>IAudioSessionControl2 with the IAudioSessionControl slots before it.</summary>
    [ComImport, Guid("BFB7FF88-7239-4FC9-8FA2-07C950BE9C6D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioSessionControl2
    {
        // IAudioSessionControl
        void GetState(out int state);
        void GetDisplayName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetDisplayName([MarshalAs(UnmanagedType.LPWStr)] string name, ref Guid context);
        void GetIconPath([MarshalAs(UnmanagedType.LPWStr)] out string path);
        void SetIconPath([MarshalAs(UnmanagedType.LPWStr)] string path, ref Guid context);
        void GetGroupingParam(out Guid group);
        void SetGroupingParam(ref Guid group, ref Guid context);
        void RegisterAudioSessionNotification(IntPtr events);
        void UnregisterAudioSessionNotification(IntPtr events);
        // IAudioSessionControl2
        void GetSessionIdentifier([MarshalAs(UnmanagedType.LPWStr)] out string id);
        void GetSessionInstanceIdentifier([MarshalAs(UnmanagedType.LPWStr)] out string id);
        void GetProcessId(out uint pid);
        /// <summary>S_OK (0) for the system sounds session, S_FALSE (1) otherwise.</summary>
        [PreserveSig] int IsSystemSoundsSession();
    }

    /// <summary>A session's own volume; the session control object answers QueryInterface for it.</summary>
    [ComImport, Guid("87CE5498-68D6-44E5-9215-6F9A7E2F2F54"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISimpleAudioVolume
    {
        void SetMasterVolume(float level, ref Guid context);
        void GetMasterVolume(out float level);
        void SetMute([MarshalAs(UnmanagedType.Bool)] bool mute, ref Guid context);
        void GetMute([MarshalAs(UnmanagedType.Bool)] out bool mute);
    }

    /// <summary>A session's peak meter; the session control object answers QueryInterface for it.</summary>
    [ComImport, Guid("C02216F6-8C67-4B5B-9D00-D008E73E0064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioMeterInformation
    {
        void GetPeakValue(out float peak);
    }

    [ComImport, Guid("F8679F50-850A-41CF-9C72-430F290290C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat([MarshalAs(UnmanagedType.LPWStr)] string device, IntPtr format);
        [PreserveSig] int GetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string device, int useDefault, IntPtr format);
        [PreserveSig] int ResetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string device);
        [PreserveSig] int SetDeviceFormat([MarshalAs(UnmanagedType.LPWStr)] string device, IntPtr endpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string device, int useDefault, IntPtr defaultPeriod, IntPtr minimumPeriod);
        [PreserveSig] int SetProcessingPeriod([MarshalAs(UnmanagedType.LPWStr)] string device, IntPtr period);
        [PreserveSig] int GetShareMode([MarshalAs(UnmanagedType.LPWStr)] string device, IntPtr mode);
        [PreserveSig] int SetShareMode([MarshalAs(UnmanagedType.LPWStr)] string device, IntPtr mode);
        [PreserveSig] int GetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string device, int fxStore, IntPtr key, IntPtr value);
        [PreserveSig] int SetPropertyValue([MarshalAs(UnmanagedType.LPWStr)] string device, int fxStore, IntPtr key, IntPtr value);
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string device, int role);
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ClearDesk
{
    /// <summary>
    /// The master volume of the default output device, read from and written to the system each
    /// time (IAudioEndpointVolume). It follows the default device: when another device becomes the
    /// default (e.g. through CoreAudio.SetDefault), the next read switches to it.
    /// </summary>
    internal sealed class OutputVolume : IDisposable
    {
        /// <summary>The event context of the changes made here and on the mixer page.</summary>
        internal static Guid Context = Guid.Empty;

        IMMDevice device;
        IAudioEndpointVolume endpoint;
        string id, name;
        bool disposed;

        public OutputVolume() { Follow(); }

        /// <summary>
        /// Points at the current default output device; drops it when there is none (the last
        /// device was unplugged or disabled).
        /// </summary>
        void Follow()
        {
            if (disposed) return;
            IMMDevice current = null;
            try { CoreAudio.Enumerator().GetDefaultAudioEndpoint(CoreAudio.Render, CoreAudio.Multimedia, out current); }
            catch (COMException) { current = null; }         // E_NOTFOUND: no output device
            if (current == null) { Release(); return; }
            string currentId;
            try { current.GetId(out currentId); }
            catch (COMException) { Marshal.ReleaseComObject(current); Release(); return; }
            if (currentId == id && endpoint != null) { Marshal.ReleaseComObject(current); return; }
            Release();
            try
            {
                endpoint = CoreAudio.Activate<IAudioEndpointVolume>(current);
                device = current; id = currentId; name = CoreAudio.Name(current);
            }
            catch (COMException) { Marshal.ReleaseComObject(current); Release(); }
        }

        void Release()
        {
            if (endpoint != null) Marshal.ReleaseComObject(endpoint);
            if (device != null) Marshal.ReleaseComObject(device);
            endpoint = null; device = null; id = null; name = null;
        }

        /// <summary>The endpoint of the current default device, or null when there is none or it just went away.</summary>
        IAudioEndpointVolume Endpoint()
        {
            Follow();
            return endpoint;
        }

        public bool Available { get { return Endpoint() != null; } }

        /// <summary>0..1, as the system volume slider shows it; 0 without a device.</summary>
        public float Level
        {
            get
            {
                var e = Endpoint(); if (e == null) return 0;
                try { float level; e.GetMasterVolumeLevelScalar(out level); return level; }
                catch (COMException) { return 0; }
            }
        }

        public bool Muted
        {
            get
            {
                var e = Endpoint(); if (e == null) return false;
                try { bool muted; e.GetMute(out muted); return muted; }
                catch (COMException) { return false; }
            }
        }

        public string DeviceId { get { Follow(); return id; } }

        public string DeviceName { get { Follow(); return name; } }

        /// <summary>Sets the level, held to 0..1 (pointer positions past the bar's ends and wheel steps overshoot).</summary>
        public void SetLevel(float level)
        {
            var e = Endpoint(); if (e == null) return;
            try { e.SetMasterVolumeLevelScalar(Math.Max(0f, Math.Min(1f, level)), ref Context); }
            catch (COMException) { }
        }

        public void SetMuted(bool muted)
        {
            var e = Endpoint(); if (e == null) return;
            try { e.SetMute(muted, ref Context); }
            catch (COMException) { }
        }

        /// <summary>The active output devices: Key = device id (for CoreAudio.SetDefault), Value = name.</summary>
        public IEnumerable<KeyValuePair<string, string>> Outputs()
        {
            try { return CoreAudio.Outputs(); }
            catch (COMException) { return new KeyValuePair<string, string>[0]; }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            Release();
        }
    }
}

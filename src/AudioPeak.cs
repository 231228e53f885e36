using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ClearDesk
{
    /// <summary>
    /// How loud a program is playing right now: the peak meter (IAudioMeterInformation) of its
    /// audio sessions. It keeps to itself: every reading makes, uses and releases its own Core
    /// Audio objects on the calling thread, so it never shares a wrapper with the quick controls
    /// or any other Core Audio user in the process.
    /// </summary>
    internal static class AudioPeak
    {
        /// <summary>Null after a reading that worked (found a session or not); the failure otherwise.</summary>
        internal static string LastError;

        /// <summary>
        /// The highest peak (0..1) over the sessions of every process with that name on every
        /// active output device; -1 when none of them has a session (no meter) or reading failed.
        /// </summary>
        internal static float Peak(string processName)
        {
            var pids = new HashSet<uint>();
            foreach (Process p in Process.GetProcessesByName(processName)) using (p) pids.Add((uint)p.Id);
            float best = -1f;
            object devices = null;
            IMMDeviceCollection collection = null;
            try
            {
                devices = new MMDeviceEnumerator();
                ((IMMDeviceEnumerator)devices).EnumAudioEndpoints(CoreAudio.Render, CoreAudio.Active, out collection);
                uint count; collection.GetCount(out count);
                for (uint i = 0; i < count; i++)
                {
                    IMMDevice device; collection.Item(i, out device);
                    try
                    {
                        foreach (IAudioSessionControl2 session in CoreAudio.Sessions(device))
                        {
                            try
                            {
                                uint pid; session.GetProcessId(out pid);
                                if (!pids.Contains(pid)) continue;
                                float peak; ((IAudioMeterInformation)session).GetPeakValue(out peak);
                                best = Math.Max(best, peak);
                            }
                            finally { Marshal.ReleaseComObject(session); }
                        }
                    }
                    finally { Marshal.ReleaseComObject(device); }
                }
                LastError = null;
                return best;
            }
            catch (Exception ex)
            {
                LastError = ex.GetType().Name + ": " + ex.Message;
                return -1f;
            }
            finally
            {
                if (collection != null) Marshal.ReleaseComObject(collection);
                if (devices != null) Marshal.ReleaseComObject(devices);
            }
        }
    }
}

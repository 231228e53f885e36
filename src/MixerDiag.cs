using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ClearDesk
{
    // 音量合成器诊断（--mixer-diag [输出文件]）：逐个输出设备列出 Core Audio 会话——进程、
    // 名称、状态、音量、静音和当前峰值，即快捷控制里混音器页看到的内容；只读，不改任何音量。
    internal static class MixerDiag
    {
        internal static void Run(string[] args)
        {
            string path = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mixer-diag.txt");
            var o = new StringBuilder();
            o.AppendLine("ClearDesk 2.2.9 —— 音量合成器诊断（只读）  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            try { Report(o); }
            catch (Exception ex) { o.AppendLine("诊断出错：" + ex.GetType().Name + " " + ex.Message); }
            File.WriteAllText(path, o.ToString(), new UTF8Encoding(false));
        }

        static readonly string[] States = { "未活动", "活动", "已过期" };

        static void Report(StringBuilder o)
        {
            string defaultId;
            using (var volume = new OutputVolume())
            {
                defaultId = volume.DeviceId;
                o.AppendLine(volume.Available
                    ? "主音量：" + QuickLogic.Percent(volume.Level) + (volume.Muted ? "（静音）" : "") + "，设备 " + volume.DeviceName
                    : "主音量：没有可用的输出设备");
            }

            var outputs = CoreAudio.Outputs();
            o.AppendLine("输出设备 " + outputs.Count + " 个：");
            foreach (var output in outputs)
            {
                o.AppendLine();
                o.AppendLine("[" + output.Value + "]" + (output.Key == defaultId ? " ★默认" : ""));
                o.AppendLine("  id " + output.Key);
                IMMDevice device;
                try { CoreAudio.Enumerator().GetDevice(output.Key, out device); }
                catch (COMException ex) { o.AppendLine("  打不开：" + ex.Message); continue; }
                try
                {
                    var sessions = CoreAudio.Sessions(device);
                    o.AppendLine("  会话 " + sessions.Count + " 个");
                    foreach (var session in sessions)
                    {
                        try { o.AppendLine("  " + Describe(session)); }
                        catch (Exception ex) { o.AppendLine("  读取失败：" + ex.Message); }
                        finally { Marshal.ReleaseComObject(session); }
                    }
                }
                catch (Exception ex) { o.AppendLine("  会话读取失败：" + ex.GetType().Name + " " + ex.Message); }
                finally { Marshal.ReleaseComObject(device); }
            }
        }

        /// <summary>One line per session: pid and program, name, state, volume, mute, peak.</summary>
        static string Describe(IAudioSessionControl2 session)
        {
            uint pid; session.GetProcessId(out pid);
            int state; session.GetState(out state);
            string name; session.GetDisplayName(out name);
            bool system = session.IsSystemSoundsSession() == 0;
            float level; ((ISimpleAudioVolume)session).GetMasterVolume(out level);
            bool muted; ((ISimpleAudioVolume)session).GetMute(out muted);
            float peak; ((IAudioMeterInformation)session).GetPeakValue(out peak);
            string program;
            try { using (var p = Process.GetProcessById((int)pid)) program = p.ProcessName; }
            catch { program = "（已退出）"; }
            return "PID " + pid + " " + (system ? "系统声音" : program)
                + (string.IsNullOrEmpty(name) ? "" : " “" + name + "”")
                + "  " + (state >= 0 && state < States.Length ? States[state] : state.ToString())
                + "  音量 " + QuickLogic.Percent(level) + (muted ? "（静音）" : "")
                + "  峰值 " + peak.ToString("0.000");
        }
    }
}

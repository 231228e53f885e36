using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ClearDesk
{
    // The two passes over HID: standard battery usages (USB receivers and wired devices) and the
    // HID++ 2.0 battery features of the devices paired to a Logitech receiver.
    internal static partial class DeviceBattery
    {
        const string HidKind = "USB 接收器 / 有线", LogitechKind = "罗技接收器";
        const int HidppTimeoutMs = 1500;
        const byte SoftwareId = 0x0B;
        // Non-removable devices share the computer's container: those are told apart by their parent node.
        static readonly Guid MachineContainer = new Guid("00000000-0000-0000-ffff-ffffffffffff");

        // ---- standard HID ----

        // Generic Device Controls: Battery Strength; Battery System: AbsoluteStateOfCharge, RemainingCapacity.
        static readonly ushort[][] BatteryUsages = { new ushort[] { 0x06, 0x20 }, new ushort[] { 0x85, 0x65 }, new ushort[] { 0x85, 0x66 } };
        const ushort BatterySystemPage = 0x85, ChargingUsage = 0x44;

        // Returns the HID nodes it read, for the Logitech pass.
        static List<HidNode> ScanHid(List<BatteryReading> found, HashSet<string> bluetooth)
        {
            List<HidNode> nodes;
            // Bluetooth HID devices were listed (or skipped as disconnected) by the Bluetooth passes.
            try { nodes = HidNodes().Where(n => !IsBluetoothPath(n.Path) && (n.Container == null || !bluetooth.Contains(n.Container))).ToList(); }
            catch (Exception e) { Note(HidKind + "：列举 HID 设备失败（" + e.Message + "）"); return new List<HidNode>(); }
            Note(HidKind + "：" + nodes.Count + " 个 HID 接口");
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in nodes)
            {
                string group = n.Container ?? n.Parent ?? n.Path;
                if (listed.Contains(group)) continue;
                try
                {
                    var r = HidBattery(n.Path, group);
                    if (r == null) continue;
                    listed.Add(group);
                    Note("  " + r);
                    found.Add(r);
                }
                catch (Exception e) { Note("  " + n.Path + "：读取失败（" + e.Message + "）"); }
            }
            return nodes;
        }

        // Null when the collection has no battery usage.
        static BatteryReading HidBattery(string path, string key)
        {
            using (var h = OpenHid(path, GenericRead | GenericWrite, false) ?? OpenHid(path, 0, false))
            {
                if (h == null) return null;
                IntPtr pp;
                if (!HidD_GetPreparsedData(h, out pp)) return null;
                try
                {
                    var caps = new byte[64];
                    if (HidP_GetCaps(pp, caps) != HidpOk) return null;
                    var values = Caps(pp, caps, false);
                    HidCap battery = null; ushort usage = 0;
                    foreach (var u in BatteryUsages)
                        if ((battery = values.FirstOrDefault(c => c.Has(u[0], u[1]))) != null) { usage = u[1]; break; }
                    if (battery == null) return null;
                    var r = new BatteryReading { Key = key, Kind = HidKind, Name = ProductName(h) ?? HidIds(h), Source = "HID " + (battery.Page == 0x06 ? "电池强度" : "电池系统") + "用法" };
                    var reports = new Dictionary<int, byte[]>();
                    var report = Report(h, caps, battery, reports);
                    uint raw = 0;
                    int status = report == null ? 0 : HidP_GetUsageValue(battery.Type, battery.Page, battery.Link, usage, out raw, pp, report, report.Length);
                    if (report == null) r.Note = "设备不支持按需读取" + (battery.Type == HidpFeature ? "特性" : "输入") + "报告";
                    else if (status != HidpOk) r.Note = "读取用法值失败（0x" + status.ToString("X8") + "）";
                    else if ((r.Percent = HidPercent(raw, battery.BitSize, battery.LogicalMin, battery.LogicalMax)) == null)
                        r.Note = "报告值 " + raw + " 不在逻辑范围 " + battery.LogicalMin + "…" + battery.LogicalMax + " 内";
                    r.Charging = HidCharging(h, pp, caps, reports);
                    return r;
                }
                finally { HidD_FreePreparsedData(pp); }
            }
        }

        // Battery System Charging (0x85/0x44): a one-bit field (a button cap); null when absent or unreadable.
        static bool? HidCharging(SafeFileHandle h, IntPtr pp, byte[] caps, Dictionary<int, byte[]> reports)
        {
            var button = Caps(pp, caps, true).FirstOrDefault(c => c.Has(BatterySystemPage, ChargingUsage));
            var data = button == null ? null : Report(h, caps, button, reports);
            var usages = new ushort[64]; int count = usages.Length;
            if (data == null || HidP_GetUsages(button.Type, BatterySystemPage, button.Link, usages, ref count, pp, data, data.Length) != HidpOk) return null;
            return usages.Take(count).Contains(ChargingUsage);
        }

        // Asks the device for the report that holds the cap (one request per report id and type).
        static byte[] Report(SafeFileHandle h, byte[] caps, HidCap cap, Dictionary<int, byte[]> reports)
        {
            byte[] report;
            int id = cap.Type << 8 | cap.ReportId;
            if (reports.TryGetValue(id, out report)) return report;
            int length = BitConverter.ToUInt16(caps, cap.Type == HidpFeature ? 8 : 4);
            report = length == 0 ? null : new byte[length];
            if (report != null)
            {
                report[0] = cap.ReportId;
                bool ok = cap.Type == HidpFeature ? HidD_GetFeature(h, report, length) : HidD_GetInputReport(h, report, length);
                if (!ok) report = null;
            }
            return reports[id] = report;
        }

        /// <summary>
        /// A HID value as a percent of its logical range. A field whose logical minimum is negative
        /// is signed; a one-byte maximum such as 255 that the descriptor stored as -1 is read unsigned.
        /// Null when the range is empty or the value lies outside it (a null state).
        /// </summary>
        internal static int? HidPercent(uint raw, int bitSize, int logicalMin, int logicalMax)
        {
            long v = raw, min = logicalMin, max = logicalMax;
            if (bitSize > 0 && bitSize < 32)
            {
                long span = 1L << bitSize;
                if (min < 0) { if (v >= span / 2) v -= span; }
                else if (max < min) max += span;
            }
            if (max <= min || v < min || v > max) return null;
            return (int)Math.Round((v - min) * 100.0 / (max - min));
        }

        // ---- Logitech receiver, HID++ 2.0 ----

        static void ScanLogitech(List<BatteryReading> found, List<HidNode> nodes)
        {
            var receivers = new Dictionary<string, List<HidNode>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var n in nodes)
                {
                    using (var h = OpenHid(n.Path, 0, false))
                    {
                        if (h == null) continue;
                        var a = new HidAttributes { Size = Marshal.SizeOf(typeof(HidAttributes)) };
                        if (!HidD_GetAttributes(h, ref a) || a.VendorId != 0x046D) continue;
                        var caps = HidCapsOf(h);
                        if (caps == null || BitConverter.ToUInt16(caps, 2) != 0xFF00) continue;
                        n.OutLength = BitConverter.ToUInt16(caps, 6);
                        if (n.OutLength != 7 && n.OutLength != 20) continue;
                        n.Name = ProductName(h);
                        string key = n.Parent ?? n.Container ?? n.Path;
                        List<HidNode> list;
                        if (!receivers.TryGetValue(key, out list)) receivers[key] = list = new List<HidNode>();
                        list.Add(n);
                    }
                }
            }
            catch (Exception e) { Note(LogitechKind + "：列举 HID 设备失败（" + e.Message + "）"); return; }
            Note(LogitechKind + "：" + receivers.Count + " 个 HID++ 接收器");
            foreach (var pair in receivers)
            {
                var list = pair.Value;
                string name = list.Select(n => n.Name).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "罗技接收器";
                string key = list[0].Container ?? pair.Key;
                try
                {
                    using (var channel = Hidpp.Open(list.FirstOrDefault(n => n.OutLength == 7), list.FirstOrDefault(n => n.OutLength == 20)))
                    {
                        if (channel == null) { Note("  " + name + "：无法打开 HID++ 接口，跳过"); continue; }
                        for (byte index = 1; index <= 6; index++)
                        {
                            var r = LogitechDevice(channel, index, key, name);
                            if (r == null) continue;
                            Note("  " + r);
                            found.Add(r);
                        }
                    }
                }
                catch (Exception e) { Note("  " + name + "：读取失败（" + e.Message + "）"); }
            }
        }

        static BatteryReading LogitechDevice(Hidpp ch, byte index, string key, string receiver)
        {
            string where = "  " + receiver + " 第 " + index + " 号设备：";
            int unified = ch.Feature(index, 0x1004);
            if (unified < 0) { Note(where + ch.Error + "，跳过"); return null; }
            var r = new BatteryReading { Key = key + "#" + index, Kind = LogitechKind, Name = LogitechName(ch, index) ?? receiver + " · 设备 " + index };
            // Unified Battery first, then Battery Level Status.
            int level = unified == 0 ? ch.Feature(index, 0x1000) : 0;
            r.Source = "HID++";
            if (level < 0) { r.Note = "电池功能查询失败（" + ch.Error + "）"; return r; }
            byte[] reply = null;
            if (unified > 0)
            {
                r.Source = "HID++ 统一电池 (0x1004)";
                var caps = ch.Ask(index, (byte)unified, 0);
                if ((reply = ch.Ask(index, (byte)unified, 1)) != null) ApplyUnified(caps, reply, r);
            }
            else if (level > 0)
            {
                r.Source = "HID++ 电量状态 (0x1000)";
                if ((reply = ch.Ask(index, (byte)level, 0)) != null) ApplyLevelStatus(reply, r);
            }
            else { r.Note = "设备没有电池功能"; return r; }
            if (reply == null) r.Note = "电量读取失败（" + ch.Error + "）";
            return r;
        }

        // Device Name (0x0005): the length, then up to 16 characters per request.
        static string LogitechName(Hidpp ch, byte index)
        {
            int f = ch.Feature(index, 0x0005);
            if (f <= 0) return null;
            var count = ch.Ask(index, (byte)f, 0);
            if (count == null || count[0] == 0) return null;
            var bytes = new List<byte>();
            while (bytes.Count < count[0])
            {
                var part = ch.Ask(index, (byte)f, 1, (byte)bytes.Count);
                if (part == null) break;
                int take = Math.Min(part.Length, count[0] - bytes.Count);
                if (take <= 0) break;
                bytes.AddRange(part.Take(take));
            }
            string name = Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\0', ' ');
            return name.Length == 0 ? null : name;
        }

        /// <summary>
        /// Unified Battery (0x1004). caps: GetCapabilities (levels mask, flags; bit 1 of the flags =
        /// state of charge in percent), null when unanswered; status: GetStatus (state of charge,
        /// level mask full/good/low/critical, charging status 0 discharging, 1 charging, 2 slow
        /// charging, 3 complete, 4 error). Without percent support only the level is set.
        /// </summary>
        internal static void ApplyUnified(byte[] caps, byte[] status, BatteryReading r)
        {
            bool percent = caps != null && caps.Length > 1 ? (caps[1] & 0x02) != 0 : status[0] != 0;
            if (percent && status[0] <= 100) r.Percent = status[0];
            else r.Level = LevelText(status[1]);
            r.Charging = status[2] == 1 || status[2] == 2 ? true : status[2] <= 4 ? false : (bool?)null;
            if (status[2] == 4) r.Note = "充电出错";
        }

        static string LevelText(byte mask) =>
            (mask & 0x08) != 0 ? "满" : (mask & 0x04) != 0 ? "好" : (mask & 0x02) != 0 ? "低" : (mask & 0x01) != 0 ? "严重" : null;

        /// <summary>
        /// Battery Level Status (0x1000) GetBatteryLevelStatus: discharge level 1..100 (0 unknown), next
        /// level, status 0 discharging, 1 recharging, 2 almost full, 3 charged, 4 slow recharge, 5..7 errors.
        /// </summary>
        internal static void ApplyLevelStatus(byte[] p, BatteryReading r)
        {
            if (p[0] >= 1 && p[0] <= 100) r.Percent = p[0];
            else if (p[2] == 3) r.Level = "满";
            r.Charging = p[2] == 1 || p[2] == 2 || p[2] == 4;
            if (p[2] >= 5) r.Note = p[2] == 5 ? "电池无效" : p[2] == 6 ? "电池温度异常" : "充电出错";
        }

        /// <summary>
        /// Whether a HID++ report answers the request (device index, feature index, function and
        /// software id): 1 the reply, -1 an error (HID++ 2.0 0xFF or HID++ 1.0 0x8F, error set), 0 another report.
        /// </summary>
        internal static int HidppMatch(byte[] report, byte device, byte feature, byte functionSw, out string error)
        {
            error = null;
            if (report.Length < 7 || report[0] != 0x10 && report[0] != 0x11 || report[1] != device) return 0;
            if (report[2] == feature && report[3] == functionSw) return 1;
            if ((report[2] == 0xFF || report[2] == 0x8F) && report[3] == feature && report[4] == functionSw)
            {
                error = report[2] == 0x8F ? Hidpp10Error(report[5]) : "HID++ 错误 " + report[5];
                return -1;
            }
            return 0;
        }

        static string Hidpp10Error(byte code) =>
            code == 0x01 ? "设备不支持 HID++ 2.0" : code == 0x08 ? "该编号没有配对设备" : code == 0x09 ? "设备未连接或在休眠" : "接收器错误 " + code;

        // One receiver's HID++ collections: requests go out as long reports where there is a long
        // collection, replies (and HID++ 1.0 errors, which come as short reports) are read from both,
        // with one read kept pending on each until taken.
        sealed class Hidpp : IDisposable
        {
            readonly FileStream shortPipe, longPipe;
            readonly FileStream[] pipes;
            readonly Task<byte[]>[] reads;
            internal string Error;

            Hidpp(FileStream s, FileStream l) { shortPipe = s; longPipe = l; pipes = new[] { s, l }.Where(p => p != null).ToArray(); reads = new Task<byte[]>[pipes.Length]; }

            internal static Hidpp Open(HidNode s, HidNode l)
            {
                FileStream ps = Pipe(s), pl = Pipe(l);
                if (ps == null && pl == null) return null;
                return new Hidpp(ps, pl);
            }

            static FileStream Pipe(HidNode n)
            {
                var h = n == null ? null : OpenHid(n.Path, GenericRead | GenericWrite, true);
                return h == null ? null : new FileStream(h, FileAccess.ReadWrite, 64, true);
            }

            // 64 bytes, as a read shorter than the stream's buffer would not be overlapped.
            static async Task<byte[]> Read(FileStream s) { var b = new byte[64]; int n = await s.ReadAsync(b, 0, b.Length).ConfigureAwait(false); return b.Take(n).ToArray(); }

            // Starts a read on each pipe without one; a failed read stays, so that pipe is read no more.
            void Post() { for (int i = 0; i < pipes.Length; i++) if (reads[i] == null) reads[i] = Read(pipes[i]); }

            // Root feature (index 0) GetFeature: the feature's index, 0 when the device lacks it, -1 without an answer.
            internal int Feature(byte device, ushort id)
            {
                var p = Ask(device, 0, 0, (byte)(id >> 8), (byte)id);
                return p == null ? -1 : p[0];
            }

            // The reply's parameters, or null with Error set.
            internal byte[] Ask(byte device, byte feature, byte function, params byte[] args)
            {
                Error = null;
                var pipe = longPipe ?? shortPipe;
                if (pipe == shortPipe && args.Length > 3) { Error = "没有长报告接口"; return null; }
                byte functionSw = (byte)(function << 4 | SoftwareId);
                var request = new byte[pipe == longPipe ? 20 : 7];
                request[0] = (byte)(pipe == longPipe ? 0x11 : 0x10); request[1] = device; request[2] = feature; request[3] = functionSw;
                Array.Copy(args, 0, request, 4, args.Length);
                Post();
                try { pipe.Write(request, 0, request.Length); pipe.Flush(); }
                catch (IOException) { Error = "写入失败"; return null; }
                var deadline = DateTime.UtcNow.AddMilliseconds(HidppTimeoutMs);
                while (true)
                {
                    Post();
                    var live = reads.Where(t => !t.IsFaulted && !t.IsCanceled).ToArray();
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (live.Length == 0) { Error = "读取失败"; return null; }
                    int i = left <= 0 ? -1 : Task.WaitAny(live, left);
                    if (i < 0) { Error = HidppTimeoutMs / 1000.0 + " 秒内没有回应"; return null; }
                    if (live[i].Status != TaskStatus.RanToCompletion) continue;
                    var reply = live[i].Result;
                    reads[Array.IndexOf(reads, live[i])] = null;
                    string error;
                    int match = HidppMatch(reply, device, feature, functionSw, out error);
                    if (match > 0) return reply.Skip(4).ToArray();
                    if (match < 0) { Error = error; return null; }
                }
            }

            public void Dispose() { foreach (var p in pipes) p.Dispose(); }
        }

        // ---- HID enumeration (SetupAPI, configuration manager) ----

        sealed class HidNode { internal string Path, Container, Parent, Name; internal int OutLength; }

        // Every present HID collection with its container (null for the computer's own) and parent node.
        static List<HidNode> HidNodes()
        {
            Guid hid;
            HidD_GetHidGuid(out hid);
            IntPtr set = SetupDiGetClassDevs(ref hid, IntPtr.Zero, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
            if (set == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var nodes = new List<HidNode>();
            try
            {
                for (int i = 0; ; i++)
                {
                    var iface = new DeviceInterfaceData { Size = Marshal.SizeOf(typeof(DeviceInterfaceData)) };
                    if (!SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hid, i, ref iface)) break;
                    int need;
                    SetupDiGetDeviceInterfaceDetail(set, ref iface, IntPtr.Zero, 0, out need, IntPtr.Zero);
                    if (need <= 4) continue;
                    IntPtr detail = Marshal.AllocHGlobal(need);
                    try
                    {
                        // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize is 8 on 64-bit, 6 on 32-bit; the path follows at 4.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        var info = new DevInfoData { Size = Marshal.SizeOf(typeof(DevInfoData)) };
                        if (!SetupDiGetDeviceInterfaceDetail(set, ref iface, detail, need, out need, ref info)) continue;
                        nodes.Add(new HidNode { Path = Marshal.PtrToStringUni(detail + 4), Container = DevNodeContainer(info.DevInst), Parent = ParentId(info.DevInst) });
                    }
                    finally { Marshal.FreeHGlobal(detail); }
                }
            }
            finally { SetupDiDestroyDeviceInfoList(set); }
            return nodes;
        }

        // DEVPKEY_Device_ContainerId, written as the Bluetooth passes write theirs.
        static string DevNodeContainer(int devInst)
        {
            var key = new DevPropKey { Fmtid = new Guid("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c"), Pid = 2 };
            var buffer = new byte[16]; int size = buffer.Length, type;
            if (CM_Get_DevNode_Property(devInst, ref key, out type, buffer, ref size, 0) != 0 || type != DevpropTypeGuid || size != 16) return null;
            var g = new Guid(buffer);
            return g == MachineContainer || g == Guid.Empty ? null : g.ToString("B");
        }

        static string ParentId(int devInst)
        {
            int parent;
            if (CM_Get_Parent(out parent, devInst, 0) != 0) return null;
            var id = new StringBuilder(400);
            return CM_Get_Device_ID(parent, id, id.Capacity, 0) == 0 ? id.ToString() : null;
        }

        static bool IsBluetoothPath(string path) =>
            path.IndexOf("{00001124-0000-1000-8000-00805f9b34fb}", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("{00001812-0000-1000-8000-00805f9b34fb}", StringComparison.OrdinalIgnoreCase) >= 0
            || path.IndexOf("bthledevice", StringComparison.OrdinalIgnoreCase) >= 0;

        static SafeFileHandle OpenHid(string path, uint access, bool overlapped)
        {
            var h = CreateFile(path, access, FileShareRead | FileShareWrite, IntPtr.Zero, OpenExisting, overlapped ? FileFlagOverlapped : 0, IntPtr.Zero);
            if (!h.IsInvalid) return h;
            h.Dispose();
            return null;
        }

        static string HidIds(SafeFileHandle h)
        {
            var a = new HidAttributes { Size = Marshal.SizeOf(typeof(HidAttributes)) };
            return HidD_GetAttributes(h, ref a) ? "HID 设备 " + a.VendorId.ToString("X4") + ":" + a.ProductId.ToString("X4") : "HID 设备";
        }

        static byte[] HidCapsOf(SafeFileHandle h)
        {
            IntPtr pp;
            if (!HidD_GetPreparsedData(h, out pp)) return null;
            try { var caps = new byte[64]; return HidP_GetCaps(pp, caps) == HidpOk ? caps : null; }
            finally { HidD_FreePreparsedData(pp); }
        }

        static string ProductName(SafeFileHandle h)
        {
            var buffer = new byte[256];
            if (!HidD_GetProductString(h, buffer, buffer.Length)) return null;
            string s = Encoding.Unicode.GetString(buffer);
            int end = s.IndexOf('\0');
            s = (end < 0 ? s : s.Substring(0, end)).Trim();
            return s.Length == 0 ? null : s;
        }

        // The value (or button) caps of the input and feature reports. HIDP_CAPS holds the counts as
        // USHORTs: input button/value caps at 23/24, feature at 29/30.
        static List<HidCap> Caps(IntPtr pp, byte[] caps, bool buttons)
        {
            var list = new List<HidCap>();
            foreach (short type in new[] { HidpInput, HidpFeature })
            {
                ushort count = BitConverter.ToUInt16(caps, 2 * (type == HidpInput ? 23 : 29) + (buttons ? 0 : 2));
                if (count == 0) continue;
                var raw = new byte[count * HidCap.Size];
                int status = buttons ? HidP_GetButtonCaps(type, raw, ref count, pp) : HidP_GetValueCaps(type, raw, ref count, pp);
                if (status != HidpOk) continue;
                for (int i = 0; i < count; i++) list.Add(new HidCap(raw, i * HidCap.Size, type, buttons));
            }
            return list;
        }

        // One HIDP_VALUE_CAPS / HIDP_BUTTON_CAPS record (72 bytes each, same head and usage union).
        sealed class HidCap
        {
            internal const int Size = 72;
            internal readonly short Type;
            internal readonly ushort Page, Link, UsageMin, UsageMax, BitSize;
            internal readonly byte ReportId;
            internal readonly int LogicalMin, LogicalMax;

            internal HidCap(byte[] b, int at, short type, bool button)
            {
                Type = type;
                Page = BitConverter.ToUInt16(b, at);
                ReportId = b[at + 2];
                Link = BitConverter.ToUInt16(b, at + 6);
                bool range = b[at + 12] != 0;
                UsageMin = BitConverter.ToUInt16(b, at + 56);
                UsageMax = range ? BitConverter.ToUInt16(b, at + 58) : UsageMin;
                if (!button)
                {
                    BitSize = BitConverter.ToUInt16(b, at + 18);
                    LogicalMin = BitConverter.ToInt32(b, at + 40);
                    LogicalMax = BitConverter.ToInt32(b, at + 44);
                }
            }

            internal bool Has(ushort page, ushort usage) => Page == page && usage >= UsageMin && usage <= UsageMax;
        }

        // ---- P/Invoke ----

        const int DigcfPresent = 0x02, DigcfDeviceInterface = 0x10, DevpropTypeGuid = 0x0D, HidpOk = 0x00110000;
        const short HidpInput = 0, HidpFeature = 2;
        const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, FileShareRead = 1, FileShareWrite = 2, OpenExisting = 3, FileFlagOverlapped = 0x40000000;

        [StructLayout(LayoutKind.Sequential)] struct DeviceInterfaceData { public int Size; public Guid ClassGuid; public int Flags; public IntPtr Reserved; }
        [StructLayout(LayoutKind.Sequential)] struct DevInfoData { public int Size; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }
        [StructLayout(LayoutKind.Sequential)] struct DevPropKey { public Guid Fmtid; public int Pid; }
        [StructLayout(LayoutKind.Sequential)] struct HidAttributes { public int Size; public ushort VendorId, ProductId, Version; }

        [DllImport("hid.dll")] static extern void HidD_GetHidGuid(out Guid guid);
        [DllImport("hid.dll", SetLastError = true)] static extern bool HidD_GetAttributes(SafeFileHandle h, ref HidAttributes attributes);
        [DllImport("hid.dll", SetLastError = true)] static extern bool HidD_GetPreparsedData(SafeFileHandle h, out IntPtr preparsed);
        [DllImport("hid.dll")] static extern bool HidD_FreePreparsedData(IntPtr preparsed);
        [DllImport("hid.dll", SetLastError = true)] static extern bool HidD_GetProductString(SafeFileHandle h, byte[] buffer, int length);
        [DllImport("hid.dll", SetLastError = true)] static extern bool HidD_GetFeature(SafeFileHandle h, byte[] report, int length);
        [DllImport("hid.dll", SetLastError = true)] static extern bool HidD_GetInputReport(SafeFileHandle h, byte[] report, int length);
        [DllImport("hid.dll")] static extern int HidP_GetCaps(IntPtr preparsed, byte[] caps);
        [DllImport("hid.dll")] static extern int HidP_GetValueCaps(short type, byte[] caps, ref ushort length, IntPtr preparsed);
        [DllImport("hid.dll")] static extern int HidP_GetButtonCaps(short type, byte[] caps, ref ushort length, IntPtr preparsed);
        [DllImport("hid.dll")] static extern int HidP_GetUsageValue(short type, ushort page, ushort link, ushort usage, out uint value, IntPtr preparsed, byte[] report, int length);
        [DllImport("hid.dll")] static extern int HidP_GetUsages(short type, ushort page, ushort link, ushort[] usages, ref int count, IntPtr preparsed, byte[] report, int length);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr SetupDiGetClassDevs(ref Guid classGuid, IntPtr enumerator, IntPtr parent, int flags);
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid classGuid, int index, ref DeviceInterfaceData data);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref DeviceInterfaceData data, IntPtr detail, int size, out int required, IntPtr info);
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr set, ref DeviceInterfaceData data, IntPtr detail, int size, out int required, ref DevInfoData info);
        [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_PropertyW", CharSet = CharSet.Unicode)]
        static extern int CM_Get_DevNode_Property(int devInst, ref DevPropKey key, out int type, byte[] buffer, ref int size, int flags);
        [DllImport("cfgmgr32.dll")] static extern int CM_Get_Parent(out int parent, int devInst, int flags);
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_ID(int devInst, StringBuilder buffer, int length, int flags);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    }
}

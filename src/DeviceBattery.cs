using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace ClearDesk
{
    /// <summary>
    /// Battery levels of the connected wireless devices, in three kinds of pass. Bluetooth (Windows
    /// Runtime): every paired device (classic and low energy) that is connected is listed; its level
    /// comes from the battery property Windows keeps on the device's nodes (what the Bluetooth
    /// settings page shows), and a low-energy device without it is asked through its GATT battery
    /// service; one that reports neither is listed without a value. Standard HID (SetupAPI and
    /// hid.dll, DeviceBattery.Hid.cs): a present non-Bluetooth HID device whose reports carry a
    /// battery usage (Battery Strength, or the Battery System's state of charge / remaining capacity,
    /// with its Charging bit) is listed once per physical device, its value scaled by the logical
    /// range. Logitech receivers: each device paired to a receiver is asked over HID++ 2.0 for Unified
    /// Battery or Battery Level Status (percent or a level word, charging) and its
    /// name; a device that does not answer is skipped. Blocking: run it off the UI thread.
    /// Trace keeps the steps of the last scan (battery widget, --battery-diag).
    /// </summary>
    internal static partial class DeviceBattery
    {
        internal static readonly List<string> Trace = new List<string>();

        // DEVPKEY_Bluetooth_Battery: 0..100 on the device nodes of a Bluetooth device.
        const string BatteryKey = "{104EA319-6EE2-4701-BD47-8DDBF425BBE5} 2";
        const string Connected = "System.Devices.Aep.IsConnected", Container = "System.Devices.Aep.ContainerId";
        const int TimeoutMs = 8000;

        internal static List<BatteryReading> Scan()
        {
            lock (Trace) Trace.Clear();
            var found = new List<BatteryReading>();
            // A device paired both ways (dual mode) shares one container and is listed once.
            var containers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Scan("经典蓝牙", BluetoothDevice.GetDeviceSelectorFromPairingState(true), false, found, containers);
            Scan("低功耗蓝牙", BluetoothLEDevice.GetDeviceSelectorFromPairingState(true), true, found, containers);
            // Bluetooth HID devices show up again as HID collections in the same containers.
            ScanLogitech(found, ScanHid(found, containers));
            Note("共 " + found.Count + " 个已连接设备，" + found.Count(r => r.Readable) + " 个读到电量");
            return found;
        }

        static void Scan(string kind, string selector, bool lowEnergy, List<BatteryReading> found, HashSet<string> containers)
        {
            IReadOnlyList<DeviceInformation> devices;
            try { devices = Wait(DeviceInformation.FindAllAsync(selector, new[] { Connected, Container }, DeviceInformationKind.AssociationEndpoint)); }
            catch (Exception e) { Note(kind + "：列举已配对设备失败（" + e.Message + "）"); return; }
            Note(kind + "：" + devices.Count + " 个已配对设备");
            foreach (var d in devices)
            {
                object on;
                if (!d.Properties.TryGetValue(Connected, out on) || !(on is bool) || !(bool)on) { Note("  " + d.Name + "：未连接，跳过"); continue; }
                string container = ContainerOf(d);
                if (container != null && !containers.Add(container)) continue;
                var r = new BatteryReading { Key = container ?? d.Id, Name = string.IsNullOrEmpty(d.Name) ? "未命名设备" : d.Name, Kind = kind };
                int? level = container == null ? null : FromProperty(container);
                if (level != null) r.Source = "Windows 电量属性";
                else if (lowEnergy && (level = FromGatt(d.Id)) != null) r.Source = "GATT 电池服务";
                else { r.Source = kind; r.Note = "设备没有报告电量"; }
                r.Percent = level;
                Note("  " + r);
                found.Add(r);
            }
        }

        static string ContainerOf(DeviceInformation d)
        {
            object v;
            if (!d.Properties.TryGetValue(Container, out v) || v == null) return null;
            return v is Guid ? ((Guid)v).ToString("B") : v.ToString();
        }

        // The level on any device node in the container (HID, hands-free, the radio link itself).
        static int? FromProperty(string container)
        {
            try
            {
                var nodes = Wait(DeviceInformation.FindAllAsync("System.Devices.ContainerId:=\"" + container + "\"", new[] { BatteryKey }, DeviceInformationKind.Device));
                foreach (var n in nodes)
                {
                    object v;
                    if (n.Properties.TryGetValue(BatteryKey, out v) && v != null)
                    {
                        int pct = Convert.ToInt32(v);
                        if (pct >= 0 && pct <= 100) return pct;
                    }
                }
            }
            catch (Exception e) { Note("  电量属性读取失败（" + e.Message + "）"); }
            return null;
        }

        // Battery Service 0x180F, Battery Level 0x2A19: one byte, 0..100.
        static int? FromGatt(string id)
        {
            try
            {
                using (var device = Wait(BluetoothLEDevice.FromIdAsync(id)))
                {
                    if (device == null) return null;
                    var services = Wait(device.GetGattServicesForUuidAsync(GattServiceUuids.Battery));
                    if (services.Status != GattCommunicationStatus.Success) { Note("  GATT 电池服务：" + services.Status); return null; }
                    foreach (var service in services.Services)
                        using (service)
                        {
                            var chars = Wait(service.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel));
                            if (chars.Status != GattCommunicationStatus.Success) continue;
                            foreach (var c in chars.Characteristics)
                            {
                                var read = Wait(c.ReadValueAsync());
                                if (read.Status != GattCommunicationStatus.Success || read.Value == null || read.Value.Length < 1) continue;
                                using (var reader = DataReader.FromBuffer(read.Value))
                                {
                                    int pct = reader.ReadByte();
                                    if (pct <= 100) return pct;
                                }
                            }
                        }
                }
            }
            catch (Exception e) { Note("  GATT 电池服务读取失败（" + e.Message + "）"); }
            return null;
        }

        // A device that never answers must not hold the scan (or --battery-diag) forever.
        static T Wait<T>(IAsyncOperation<T> operation)
        {
            Task<T> task = operation.AsTask();
            if (Task.WhenAny(task, Task.Delay(TimeoutMs)).Result != task) throw new TimeoutException("设备 " + TimeoutMs / 1000 + " 秒内没有回应");
            // GetResult rethrows the operation's own exception rather than an AggregateException.
            return task.GetAwaiter().GetResult();
        }

        static void Note(string line) { lock (Trace) Trace.Add(line); }
    }
}

// Stand-in for the Windows Runtime (Windows.Devices.Bluetooth and its GenericAttributeProfile): the device
// selectors src/QuickControlWindow.cs and src/DeviceBattery.cs use, and what DeviceBattery needs to read a
// Bluetooth LE device's Battery Level over GATT. This PC has no Bluetooth device: no id opens one, so no
// device, service, characteristic or GATT result is ever made. The selectors are empty: the stand-in's look-ups
// and watchers (Enumeration.cs) read no filter.
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Connected = 1,
    }

    /// <summary>A classic (BR/EDR) Bluetooth device.</summary>
    public static class BluetoothDevice
    {
        /// <summary>The AQS filter for classic Bluetooth devices with the given connection status.</summary>
        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus)
        {
            return "";
        }

        /// <summary>The AQS filter for classic Bluetooth devices that are (or are not) paired.</summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "";
        }
    }

    /// <summary>A Bluetooth Low Energy device.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        BluetoothLEDevice() { }

        /// <summary>The AQS filter for Bluetooth LE devices with the given connection status.</summary>
        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus)
        {
            return "";
        }

        /// <summary>The AQS filter for Bluetooth LE devices that are (or are not) paired.</summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return "";
        }

        /// <summary>The device with this id; null when there is none, as on this PC for every id.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return AsyncOperation.FromResult<BluetoothLEDevice>(null);
        }

        /// <summary>The device's GATT services with this UUID.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            return AsyncOperation.FromResult<GattDeviceServicesResult>(null);
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
    }

    /// <summary>The assigned numbers of the GATT services a battery scan looks for.</summary>
    public static class GattServiceUuids
    {
        /// <summary>Battery Service, 0x180F.</summary>
        public static Guid Battery { get; } = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
    }

    /// <summary>The assigned numbers of the GATT characteristics a battery scan reads.</summary>
    public static class GattCharacteristicUuids
    {
        /// <summary>Battery Level, 0x2A19: one byte, the charge in percent.</summary>
        public static Guid BatteryLevel { get; } = new Guid("00002a19-0000-1000-8000-00805f9b34fb");
    }

    public sealed class GattDeviceServicesResult
    {
        GattDeviceServicesResult() { }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    /// <summary>One GATT service of a device.</summary>
    public sealed class GattDeviceService : IDisposable
    {
        GattDeviceService() { }

        /// <summary>The service's characteristics with this UUID.</summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            return AsyncOperation.FromResult<GattCharacteristicsResult>(null);
        }

        public void Dispose() { }
    }

    public sealed class GattCharacteristicsResult
    {
        GattCharacteristicsResult() { }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    /// <summary>One GATT characteristic of a service.</summary>
    public sealed class GattCharacteristic
    {
        GattCharacteristic() { }

        /// <summary>Reads the characteristic's value from the device.</summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync()
        {
            return AsyncOperation.FromResult<GattReadResult>(null);
        }
    }

    public sealed class GattReadResult
    {
        GattReadResult() { }

        public GattCommunicationStatus Status { get; }

        /// <summary>The value read; null unless <see cref="Status"/> is Success.</summary>
        public IBuffer Value { get; }
    }
}

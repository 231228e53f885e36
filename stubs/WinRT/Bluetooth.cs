// Stand-in for the Windows Runtime (Windows.Devices.Bluetooth and its GenericAttributeProfile): the device
// selectors src/QuickControlWindow.cs and src/DeviceBattery.cs use, and what DeviceBattery needs to read a
// Bluetooth LE device's Battery Level over GATT. This PC has no Bluetooth device: no id opens one.
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Connected = 1,
    }

    /// <summary>AQS filters over the association endpoints of one Bluetooth protocol.</summary>
    static class Selector
    {
        internal static string ByConnection(string protocolId, BluetoothConnectionStatus status)
        {
            return Of(protocolId, "IsConnected", status == BluetoothConnectionStatus.Connected);
        }

        internal static string ByPairing(string protocolId, bool paired)
        {
            return Of(protocolId, "IsPaired", paired);
        }

        static string Of(string protocolId, string property, bool value)
        {
            return "System.Devices.Aep.ProtocolId:=\"" + protocolId + "\" AND System.Devices.Aep." + property
                + ":=System.StructuredQueryType.Boolean#" + (value ? "True" : "False");
        }
    }

    /// <summary>A classic (BR/EDR) Bluetooth device.</summary>
    public sealed class BluetoothDevice
    {
        const string Protocol = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";

        BluetoothDevice() { }

        /// <summary>The AQS filter for classic Bluetooth devices with the given connection status.</summary>
        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus)
        {
            return Selector.ByConnection(Protocol, connectionStatus);
        }

        /// <summary>The AQS filter for classic Bluetooth devices that are (or are not) paired.</summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return Selector.ByPairing(Protocol, pairingState);
        }
    }

    /// <summary>A Bluetooth Low Energy device.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        const string Protocol = "{bb7bb05e-5972-42b5-94fc-76eaa7084d49}";
        bool disposed;

        internal BluetoothLEDevice() { }

        /// <summary>The AQS filter for Bluetooth LE devices with the given connection status.</summary>
        public static string GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus connectionStatus)
        {
            return Selector.ByConnection(Protocol, connectionStatus);
        }

        /// <summary>The AQS filter for Bluetooth LE devices that are (or are not) paired.</summary>
        public static string GetDeviceSelectorFromPairingState(bool pairingState)
        {
            return Selector.ByPairing(Protocol, pairingState);
        }

        /// <summary>The device with this id; null when there is none.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            if (deviceId == null) throw new ArgumentNullException(nameof(deviceId));
            // This PC has no Bluetooth LE device, so no id names one.
            return AsyncOperation.FromResult<BluetoothLEDevice>(null);
        }

        /// <summary>The device's GATT services with this UUID.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            if (disposed) throw new ObjectDisposedException(nameof(BluetoothLEDevice));
            // A stand-in device has no radio link to answer over.
            return AsyncOperation.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
        }

        public void Dispose() { disposed = true; }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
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
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    /// <summary>One GATT service of a device.</summary>
    public sealed class GattDeviceService : IDisposable
    {
        bool disposed;

        internal GattDeviceService() { }

        /// <summary>The service's characteristics with this UUID.</summary>
        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            if (disposed) throw new ObjectDisposedException(nameof(GattDeviceService));
            return AsyncOperation.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));
        }

        public void Dispose() { disposed = true; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    /// <summary>One GATT characteristic of a service.</summary>
    public sealed class GattCharacteristic
    {
        internal GattCharacteristic() { }

        /// <summary>Reads the characteristic's value from the device.</summary>
        public IAsyncOperation<GattReadResult> ReadValueAsync()
        {
            return AsyncOperation.FromResult(new GattReadResult(GattCommunicationStatus.Unreachable, null));
        }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, Windows.Storage.Streams.IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }

        /// <summary>The value read; null unless <see cref="Status"/> is Success.</summary>
        public Windows.Storage.Streams.IBuffer Value { get; }
    }
}

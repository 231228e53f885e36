// Stand-in for the Windows Runtime (Windows.Devices.Enumeration): the device watcher as
// src/QuickControlWindow.cs uses it (connected Bluetooth devices) and the device look-up with extra
// properties as src/DeviceBattery.cs uses it (paired Bluetooth devices and their battery property).
// This PC has no device to find: look-ups find none, and a watcher adds none and completes its enumeration
// at once.
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    /// <summary>What kind of object a look-up lists.</summary>
    public enum DeviceInformationKind
    {
        Device = 3,
        AssociationEndpoint = 5,
    }

    public enum DeviceWatcherStatus
    {
        Started = 1,
        EnumerationCompleted = 2,
    }

    /// <summary>One device (or device interface) found by a look-up or a watcher. None is ever found, so none is ever made.</summary>
    public sealed class DeviceInformation
    {
        DeviceInformation() { }

        public string Id { get; }

        public string Name { get; }

        /// <summary>The properties asked for in the look-up, by their canonical name or property key.</summary>
        public IReadOnlyDictionary<string, object> Properties { get; }

        /// <summary>A watcher over the devices that match the AQS filter.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher();
        }

        /// <summary>The objects of the given kind that match the AQS filter now, each with the extra properties asked for.</summary>
        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // No device of this PC matches any filter.
            return AsyncOperation.FromResult<IReadOnlyList<DeviceInformation>>(new DeviceInformation[0]);
        }
    }

    /// <summary>What changed on a device the watcher reported. No device is ever reported, so none is ever made.</summary>
    public sealed class DeviceInformationUpdate
    {
        DeviceInformationUpdate() { }

        public string Id { get; }
    }

    /// <summary>
    /// Reports the devices that match a filter: first those present (then the status turns to
    /// EnumerationCompleted), then each arrival, change and removal until stopped. No device of this PC
    /// matches any filter, so the enumeration completes as soon as the watcher starts and no event is
    /// ever raised.
    /// </summary>
    public sealed class DeviceWatcher
    {
        internal DeviceWatcher() { }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added { add { } remove { } }

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed { add { } remove { } }

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated { add { } remove { } }

        public DeviceWatcherStatus Status { get; private set; }

        public void Start() { Status = DeviceWatcherStatus.EnumerationCompleted; }

        public void Stop() { }
    }
}

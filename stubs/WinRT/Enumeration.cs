// Stand-in for the Windows Runtime (Windows.Devices.Enumeration): the device watcher as
// src/QuickControlWindow.cs uses it (connected Bluetooth devices) and the device look-up with extra
// properties as src/DeviceBattery.cs uses it (paired Bluetooth devices and their battery property).
// This PC has no device to find: look-ups find none, and a watcher adds none and completes its enumeration.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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
        Created = 0,
        Started = 1,
        EnumerationCompleted = 2,
        Stopped = 4,
    }

    /// <summary>One device (or device interface) found by a look-up or a watcher.</summary>
    public sealed class DeviceInformation
    {
        internal DeviceInformation(string id, string name, IReadOnlyDictionary<string, object> properties)
        {
            Id = id;
            Name = name;
            Properties = properties;
        }

        public string Id { get; }

        public string Name { get; }

        /// <summary>The properties asked for in the look-up, by their canonical name or property key.</summary>
        public IReadOnlyDictionary<string, object> Properties { get; }

        /// <summary>A watcher over the devices that match the AQS filter.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher(aqsFilter);
        }

        /// <summary>The objects of the given kind that match the AQS filter now, each with the extra properties asked for.</summary>
        public static IAsyncOperation<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // No device of this PC matches any filter.
            return AsyncOperation.FromResult<IReadOnlyList<DeviceInformation>>(new DeviceInformation[0]);
        }
    }

    /// <summary>What changed on a device the watcher reported.</summary>
    public sealed class DeviceInformationUpdate
    {
        internal DeviceInformationUpdate(string id) { Id = id; }

        public string Id { get; }
    }

    /// <summary>
    /// Reports the devices that match a filter: first those present (Added; then the status turns to
    /// EnumerationCompleted), then each arrival, change and removal until stopped. Events arrive on a
    /// worker thread.
    /// </summary>
    public sealed class DeviceWatcher
    {
        readonly object gate = new object();

        // No device of this PC matches any filter, so the filter decides nothing here.
        internal DeviceWatcher(string aqsFilter) { }

#pragma warning disable CS0067 // No device of this PC matches, so no device is ever added, updated or removed.
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
#pragma warning restore CS0067

        public DeviceWatcherStatus Status { get; private set; }

        /// <summary>Starts watching; allowed when created or stopped.</summary>
        public void Start()
        {
            lock (gate)
            {
                if (Status != DeviceWatcherStatus.Created && Status != DeviceWatcherStatus.Stopped)
                    throw new InvalidOperationException("The watcher is already started.");
                Status = DeviceWatcherStatus.Started;
            }
            // The initial enumeration finds nothing and completes on a worker thread, unless the watcher
            // was stopped first.
            Task.Run(() =>
            {
                lock (gate)
                    if (Status == DeviceWatcherStatus.Started) Status = DeviceWatcherStatus.EnumerationCompleted;
            });
        }

        /// <summary>Stops watching; allowed when started or enumeration completed.</summary>
        public void Stop()
        {
            lock (gate)
            {
                if (Status != DeviceWatcherStatus.Started && Status != DeviceWatcherStatus.EnumerationCompleted)
                    throw new InvalidOperationException("The watcher is not started.");
                Status = DeviceWatcherStatus.Stopped;
            }
        }
    }
}

// Stand-in for the Windows Runtime (Windows.Devices.Radios): the radios (Wi-Fi, Bluetooth) as
// src/RadioSwitch.cs and src/QuickControlWindow.cs use them. This PC has no radio: access is allowed and
// the list of radios is empty.
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        WiFi = 1,
        Bluetooth = 3,
    }

    public enum RadioState
    {
        On = 1,
        Off = 2,
    }

    public enum RadioAccessStatus
    {
        Allowed = 1,
        DeniedByUser = 2,
        DeniedBySystem = 3,
    }

    /// <summary>One radio of the PC. The stand-in lists none, so none is ever made.</summary>
    public sealed class Radio
    {
        Radio() { }

        /// <summary>Whether the app may control the radios; nothing stops it on this PC.</summary>
        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync()
        {
            return AsyncOperation.FromResult(RadioAccessStatus.Allowed);
        }

        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync()
        {
            return AsyncOperation.FromResult<IReadOnlyList<Radio>>(new Radio[0]);
        }

        public RadioKind Kind { get; }

        public RadioState State { get; }

        public event TypedEventHandler<Radio, object> StateChanged { add { } remove { } }

        /// <summary>Asks for the radio to be switched on or off.</summary>
        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            return AsyncOperation.FromResult(RadioAccessStatus.Allowed);
        }
    }
}

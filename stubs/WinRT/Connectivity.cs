// Stand-in for the Windows Runtime (Windows.Networking.Connectivity): the connection profiles that
// src/QuickControlWindow.cs reads for the Wi-Fi tile. This PC has no connection profile, and its network
// status never changes.
using System.Collections.Generic;

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public static class NetworkInformation
    {
        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() { return new ConnectionProfile[0]; }

        /// <summary>Raised when a connection comes, goes or changes; on this PC none ever does.</summary>
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged { add { } remove { } }
    }

    /// <summary>One network connection. The stand-in lists none, so none is ever made.</summary>
    public sealed class ConnectionProfile
    {
        ConnectionProfile() { }

        public bool IsWlanConnectionProfile { get; }

        public string ProfileName { get; }

        /// <summary>The Wi-Fi details; null for a connection that is not Wi-Fi.</summary>
        public WlanConnectionProfileDetails WlanConnectionProfileDetails { get; }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel() { return NetworkConnectivityLevel.None; }

        /// <summary>Signal strength, 0 to 5 bars; null when unknown.</summary>
        public byte? GetSignalBars() { return null; }
    }

    /// <summary>The Wi-Fi side of a connection. None is ever made.</summary>
    public sealed class WlanConnectionProfileDetails
    {
        WlanConnectionProfileDetails() { }

        public string GetConnectedSsid() { return null; }
    }
}

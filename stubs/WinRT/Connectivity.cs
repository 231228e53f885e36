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
        static readonly IReadOnlyList<ConnectionProfile> None = new ConnectionProfile[0];
        static readonly object gate = new object();
        static NetworkStatusChangedEventHandler changed;

        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() { return None; }

        /// <summary>Raised when a connection comes, goes or changes; on this PC none ever does.</summary>
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged
        {
            add { lock (gate) changed += value; }
            remove { lock (gate) changed -= value; }
        }
    }

    /// <summary>One network connection. The stand-in lists none, so none is ever made.</summary>
    public sealed class ConnectionProfile
    {
        readonly NetworkConnectivityLevel level;
        readonly byte? signalBars;

        internal ConnectionProfile(string profileName, NetworkConnectivityLevel level, WlanConnectionProfileDetails wlan, byte? signalBars)
        {
            ProfileName = profileName;
            this.level = level;
            WlanConnectionProfileDetails = wlan;
            this.signalBars = signalBars;
        }

        public bool IsWlanConnectionProfile => WlanConnectionProfileDetails != null;

        public string ProfileName { get; }

        /// <summary>The Wi-Fi details; null for a connection that is not Wi-Fi.</summary>
        public WlanConnectionProfileDetails WlanConnectionProfileDetails { get; }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel() { return level; }

        /// <summary>Signal strength, 0 to 5 bars; null when unknown.</summary>
        public byte? GetSignalBars() { return signalBars; }
    }

    public sealed class WlanConnectionProfileDetails
    {
        readonly string ssid;

        internal WlanConnectionProfileDetails(string ssid) { this.ssid = ssid; }

        public string GetConnectedSsid() { return ssid; }
    }
}

// Stand-in for the Plugin.Connectivity package (not served here): reads this machine's network
// interfaces. Connected while some interface is up (loopback too, which reaches the cloud
// stand-in); an up wireless interface gives WiFi, any other one Other.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType
    {
        WiFi,
        Other
    }

    public interface IConnectivity
    {
        bool IsConnected { get; }
        IEnumerable<ConnectionType> ConnectionTypes { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; } = new InterfaceConnectivity();
    }

    class InterfaceConnectivity : IConnectivity
    {
        static IEnumerable<NetworkInterface> Up() =>
            NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
                || (n.NetworkInterfaceType == NetworkInterfaceType.Loopback && n.OperationalStatus != OperationalStatus.Down));

        public bool IsConnected => Up().Any();

        public IEnumerable<ConnectionType> ConnectionTypes =>
            Up().Select(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? ConnectionType.WiFi : ConnectionType.Other).Distinct().ToList();
    }
}

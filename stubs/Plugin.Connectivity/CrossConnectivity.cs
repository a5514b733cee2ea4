// Stands for Plugin.Connectivity's CrossConnectivity.Current.ConnectionTypes (Foundation.FreeNet): the kinds of
// this machine's network interfaces that are up. Loopback counts as Desktop, since the stand-in servers are
// reached through it. Current is settable, for a run on another kind of network (a test's cellular one).
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType
    {
        Cellular,
        WiFi,
        Desktop,
        Other
    }

    public interface IConnectivity
    {
        IEnumerable<ConnectionType> ConnectionTypes { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static IConnectivity Current { get; set; } = new MachineConnectivity();

        private class MachineConnectivity : IConnectivity
        {
            public IEnumerable<ConnectionType> ConnectionTypes =>
                NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    .Select(n => Kind(n.NetworkInterfaceType)).Distinct().ToList();

            private static ConnectionType Kind(NetworkInterfaceType type)
            {
                switch (type)
                {
                    case NetworkInterfaceType.Wireless80211:
                        return ConnectionType.WiFi;
                    case NetworkInterfaceType.Ethernet:
                    case NetworkInterfaceType.GigabitEthernet:
                    case NetworkInterfaceType.FastEthernetT:
                    case NetworkInterfaceType.FastEthernetFx:
                    case NetworkInterfaceType.Loopback:
                        return ConnectionType.Desktop;
                    case NetworkInterfaceType.Ppp:
                    case NetworkInterfaceType.Wwanpp:
                    case NetworkInterfaceType.Wwanpp2:
                        return ConnectionType.Cellular;
                    default:
                        return ConnectionType.Other;
                }
            }
        }
    }
}

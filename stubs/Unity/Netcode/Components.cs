// Stand-in for Netcode's NetworkTransform (Teleport sets the transform) and the Unity Transport
// component (connection data kept, an address it can't use refused; nothing is sent).
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.position = newPosition;
            transform.rotation = newRotation;
            transform.localScale = newScale;
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        // As Unity Transport: an address that is neither an IP address nor a host name is refused.
        public override bool StartClient()
        {
            string address = ConnectionData.Address ?? "";
            return System.Net.IPAddress.TryParse(address, out _) || System.Uri.CheckHostName(address) == System.UriHostNameType.Dns;
        }
    }
}

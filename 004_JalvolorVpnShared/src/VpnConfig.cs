using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Jalvolor.Vpn.Shared
{
    /// <summary>
    /// Represents the necessary configuration information for establishing a connection to a VPN  server.
    /// </summary>
    /// <remarks>The VpnConfig class encapsulates network, authentication, and firewall settings required to
    /// initiate a VPN client connection.</remarks>
    public sealed class VpnConfig
    {
        /// <summary>
        /// Gets or sets the unique identifier for the user associated with the network.
        /// </summary>
        public Guid UserId { get; set; }
        /// <summary>
        /// Gets or sets the primary host address for the network connection.
        /// </summary>
        public string Host { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the alternate host address.
        /// </summary>
        public string Host1 { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the name associated with this instance.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the name of the VPN network.
        /// </summary>
        public string VpnName { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the VPN key value for authentication or configuration purposes.
        /// </summary>
        public string VpnKey { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the password used for VPN authentication.
        /// </summary>
        public string VpnPassword { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the master key used for VPN authentication or encryption.
        /// </summary>
        public string VpnMasterKey { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the master password used for VPN authentication.
        /// </summary>
        public string VpnMasterPassword { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the certificate fingerprints of the allowed master servers in the network.
        /// </summary>
        public string[] ServerFingerprints { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Gets or sets the access ticket used for authorization in client-server communication.
        /// </summary>
        public string AccessTicket { get; set; } = string.Empty;
        /// <summary>
        /// Gets or sets the TUN/TAP virtual network adapter configuration.
        /// </summary>
        public VpnTuntap Tuntap { get; set; } = new VpnTuntap();
        /// <summary>
        /// Gets or sets the collection of firewall rules applied to network traffic.
        /// </summary>
        public List<VpnFirewallRule> FirewallRules { get; set; } = new List<VpnFirewallRule>();
    }
}

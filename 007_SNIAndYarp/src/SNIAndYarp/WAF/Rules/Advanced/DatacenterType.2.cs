using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SNIAndYarp.WAF.Rules.Advanced;

/// <summary>
/// Types of datacenters/hosting providers with risk classifications.
/// </summary>
public enum DatacenterType
{
    /// <summary>
    /// Major cloud providers with legitimate reputation (AWS, GCP, Azure).
    /// </summary>
    MajorCloud,
    
    /// <summary>
    /// Budget VPS providers often used for abuse (DigitalOcean, Linode, Vultr).
    /// </summary>
    BudgetVps,
    
    /// <summary>
    /// Content Delivery Network (Cloudflare, Akamai, Fastly).
    /// </summary>
    Cdn,
    
    /// <summary>
    /// Tor exit node - higher risk for abuse.
    /// </summary>
    Tor,
    
    /// <summary>
    /// Known proxy/VPN service.
    /// </summary>
    Proxy
}

/*
 * Kinds of hosting network an address can be classified into.
 */
using System.Collections.Concurrent;

namespace SNIAndYarp.WAF.Rules.Advanced;

public enum DatacenterType
{
    MajorCloud,
    BudgetVps,
    Cdn,
    Tor,
    Proxy
}

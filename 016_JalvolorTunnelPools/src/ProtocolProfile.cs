/*
 * Translates legacy numeric tunnel protocol codes into a ProtocolProfile that gives the kind of
 * backend target a tunnel reaches, the unit that traffic is balanced on, and three boolean
 * requirement flags. The factory is a pure switch with no shared state, so callers can invoke it
 * at any time and in any order. Every code from 1 through 25 has a profile, and several codes
 * share one, such as 6, 18 and 19. Any other value, including zero or negatives, throws
 * ArgumentOutOfRangeException.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Jalvolor.TunnelPools
{
    /// <summary>
    /// As a positional record, two profiles built from different codes compare equal when all five
    /// facets match, as they do for 3 and 22. In the mapping, RequiresSharedState is true only for
    /// the ManagedService codes 5, 24 and 25, and LegacySharedProxy only for 13 and 14. isSftp
    /// changes only code 5, switching its selection unit from HttpRequest to Backend. For example,
    /// code 9 yields a LocalService target selected per Connection with IngressOnAgent set.
    /// </summary>
    public sealed record ProtocolProfile(
        BackendTargetKind TargetKind,
        SelectionUnit Selection,
        bool IngressOnAgent,
        bool LegacySharedProxy,
        bool RequiresSharedState)
    {
        /// <summary>
        /// Maps legacy tunnel type numbers onto target and requirement facets.
        /// </summary>
        public static ProtocolProfile FromLegacyProtocol(int protocol, bool isSftp = false)
            => protocol switch
            {
                1 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.HttpRequest, false, false, false),
                2 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.DatagramFlow, false, false, false),
                3 or 22 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.Connection, false, false, false),
                4 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.ConnectionAndFlow, false, false, false),
                5 => new ProtocolProfile(BackendTargetKind.ManagedService,
                    isSftp ? SelectionUnit.Backend : SelectionUnit.HttpRequest, false, false, true),
                6 or 18 or 19 => new ProtocolProfile(BackendTargetKind.ProxyEgress,
                    SelectionUnit.Connection, false, false, false),
                7 or 16 => new ProtocolProfile(BackendTargetKind.ProxyEgress,
                    SelectionUnit.ConnectionAndFlow, false, false, false),
                8 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.DatagramFlow, true, false, false),
                9 or 23 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.Connection, true, false, false),
                10 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.ConnectionAndFlow, true, false, false),
                11 or 20 or 21 => new ProtocolProfile(BackendTargetKind.ProxyEgress,
                    SelectionUnit.Connection, true, false, false),
                12 or 17 => new ProtocolProfile(BackendTargetKind.ProxyEgress,
                    SelectionUnit.ConnectionAndFlow, true, false, false),
                13 => new ProtocolProfile(BackendTargetKind.ProxyEgress,
                    SelectionUnit.Connection, false, true, false),
                14 => new ProtocolProfile(BackendTargetKind.ProxyEgress,
                    SelectionUnit.ConnectionAndFlow, false, true, false),
                15 => new ProtocolProfile(BackendTargetKind.LocalService,
                    SelectionUnit.HttpRequest, true, false, false),
                24 => new ProtocolProfile(BackendTargetKind.ManagedService,
                    SelectionUnit.HttpRequest, false, false, true),
                25 => new ProtocolProfile(BackendTargetKind.ManagedService,
                    SelectionUnit.HttpRequest, true, false, true),
                _ => throw new ArgumentOutOfRangeException(nameof(protocol), "Unknown tunnel protocol.")
            };
    }
}

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelleLia.Mobile.WifiSplit;

/// <summary>
/// Secret and Command are required; Host, Port and Ipv4 default to empty, zero and false when a
/// command does not use them.
/// </summary>
internal sealed record SplitRequest(
    string Secret,
    string Command,
    string Host = "",
    int Port = 0,
    bool Ipv4 = false);

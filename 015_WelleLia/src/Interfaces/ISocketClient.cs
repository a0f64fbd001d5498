/*
 * Internal contract for a socket client that starts with an auth token, reports success, sends
 * metadata and stops.
 */
using System.Net.Sockets;
using WelleLia.Models;

namespace WelleLia.Interfaces;

internal interface ISocketClient
{
    void Stop();
    bool Start(string authToken);
    void SendToServer(MetaData metaData);
}

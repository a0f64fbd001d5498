using Newtonsoft.Json;
using WelleLia.Models;

namespace WelleLia.Services
{
    /// <summary>Sends client events to the service over the open control connection.</summary>
    public static class SocketClientToWeb
    {
        public static void Send(string process, string json, Guid? id = null)
        {
            var client = SocketClient.Current;
            if (client is null) return;
            try
            {
                client.SendToServer(new MetaData { Id = id ?? Guid.NewGuid(), Process = process, Data = json, Date = DateTime.Now });
            }
            catch { }
        }

        /// <summary>
        /// Events meant for the web panel only: through the RabbitMQ backplane when it is up,
        /// else over the control connection.
        /// </summary>
        public static void SendToWebOnly(string process, string json)
        {
            var metaData = new MetaData { Id = Guid.NewGuid(), Process = process, Data = json, Date = DateTime.Now };
            if (RequestLogService.IsBackPlaneConnected)
                _ = RequestLogService.SendToBackPlaneAsync(JsonConvert.SerializeObject(metaData));
            else
                Send(process, json, metaData.Id);
        }
    }
}

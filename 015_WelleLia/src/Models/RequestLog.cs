namespace WelleLia.Models
{
    /// <summary>One visitor connection as logged for the web panel.</summary>
    public class RequestLog
    {
        public string ClientIp { get; set; }
        public string Destination { get; set; }
        public string RequestIp { get; set; }
        public DateTime DateTime { get; set; }
        public Guid UserRelayGuidId { get; set; }
        public string TokenName { get; set; }
        public string ProtocolType { get; set; }
    }
}

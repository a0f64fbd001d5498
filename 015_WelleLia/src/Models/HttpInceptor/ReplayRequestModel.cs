namespace WelleLia.Models.HttpInceptor
{
    /// <summary>A captured HTTP request the panel asks the client to send again.</summary>
    public class ReplayRequestModel
    {
        public string Url { get; set; }
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new();
        public byte[] Body { get; set; }
        public bool IsModifiedRequest { get; set; }
    }
}

namespace WelleLia.Models.HttpInceptor
{
    public class RequestModel
    {
        public string Method { get; set; }
        public Dictionary<string, string> Headers { get; set; } = new();
        public byte[] Body { get; set; }
        public Uri RequestUri { get; set; }
    }
}

namespace WelleLia.Models
{
    public class ProxyIpHistory
    {
        public string IP { get; set; }
        public bool IsHealth { get; set; }
        public DateTime Date { get; set; }
        public string UserToken { get; set; }
    }
}

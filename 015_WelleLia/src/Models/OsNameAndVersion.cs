namespace WelleLia.Models
{
    public class OsNameAndVersion
    {
        public string isCanAirplaneMode { get; set; }
        public string ClientVersion { get; set; }
        public bool IsRooted { get; set; }
        public string Name { get; set; }
        public string Model { get; set; }
    }
}

namespace WelleLia.Models
{
    /// <summary>One message on the control connection: the command name, its JSON body and its id.</summary>
    public class MetaData
    {
        public Guid Id { get; set; }
        public string Process { get; set; }
        public string Data { get; set; }
        public DateTime Date { get; set; }
    }
}

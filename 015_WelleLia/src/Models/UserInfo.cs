namespace WelleLia.Models
{
    /// <summary>The account the server answers GetDomain with.</summary>
    public class UserInfo
    {
        public string AuthTokenName { get; set; }
    }
}

namespace SNIAndYarp.Helpers;

/// <summary>Geo lookup result; CountryName is null when the address is not in the database.</summary>
public class IPGeoModel
{
    public string? CountryName { get; set; }
}

namespace WelleLia.Event;

/// <summary>A relay stream handed from an acceptor to a tunnel front end, with the visitor's address.</summary>
public class MultiPlexingChannelEventArgs : EventArgs
{
    public Stream channel { get; set; }
    public string Ip { get; set; }
}

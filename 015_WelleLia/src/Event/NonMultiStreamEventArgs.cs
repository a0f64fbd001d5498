namespace WelleLia.Event;

/// <summary>A raw relay socket stream handed from an acceptor to a tunnel front end.</summary>
public class NonMultiStreamEventArgs : EventArgs
{
    public Stream stream { get; set; }
    public string Ip { get; set; }
}

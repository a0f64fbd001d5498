// Stand-in for the tunnel service's server side that hosts the edge: runs the edge's own
// SNIAndYarp.Program.Main in this process (same arguments, same LTN_* settings) and hands it the
// tunnels' configurations from a folder (see ConfigFolder).
// Usage: EdgeHost <config-folder> [edge arguments, e.g. --log]
using EdgeHost;

var edge = SNIAndYarp.Program.Main(args[1..]);
using var folder = new ConfigFolder(args[0]);
Console.WriteLine($"configurations: {Path.GetFullPath(args[0])}/*.json");
await edge;

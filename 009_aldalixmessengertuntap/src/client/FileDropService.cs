using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace aldalix.messenger.tuntap.client;

/// <summary>
/// The receiving half of file dropping: a TCP listener that takes
/// whole files from anyone who knows the machine's address.
/// </summary>
public sealed class FileDropService : IDisposable
{
/// <summary>
/// How long a transfer waits for the user's answer, in seconds — longer
/// than other request kinds because someone has to walk over and decide.
/// </summary>
public static readonly TimeSpan DefaultDecisionTimeout = TimeSpan.FromSeconds(120);

public const int DefaultPort = 48201;

readonly TcpListener listener;
readonly CancellationTokenSource stop = new();
readonly object gate = new();

/// <summary>
/// Transfers waiting for an answer, keyed by offer id. The peer is blocked
/// on it too, so this holds at most one entry per connected sender.
/// </summary>
readonly Dictionary<string, Pending> pending = [];

/// <summary>Finished transfers, newest first.</summary>
readonly LinkedList<FileOfferInfo> recent = [];

/// <summary>
/// Transfers currently being written, keyed by offer id — shown
/// separately from <see cref="recent"/>, which only ever holds
/// finished ones.
/// </summary>
readonly Dictionary<string, FileOfferInfo> receiving = [];
const int MaxRecent = 20;

/// <summary>
/// Transfers that were declined, keyed by peer id with the moment they were.
/// </summary>
readonly Dictionary<string, long> declinedAt = [];

/// <summary>
/// The latest decision for one offer.
/// </summary>
sealed class Pending
{
public FileOfferInfo Info = null!;
public TaskCompletionSource<bool> Decision =
new(TaskCreationOptions.RunContinuationsAsynchronously);
}

int active;
int connections;

/// <summary>
/// Decides who is in the network and under what name, from the sender's
/// source address. Null means no.
/// </summary>
public Func<IPAddress, FileDropPeer?> ResolvePeer { get; set; } = _ => null;

public Func<FileDropMode> Mode { get; set; } = () => FileDropMode.Ask;
public Func<string> Directory { get; set; } =
() => System.IO.Path.Combine(AppContext.BaseDirectory, "received");
/// <summary>
/// 4L &lt;&lt; 30 is 4,294,967,296 bytes (4 GiB).
/// </summary>
public Func<long> MaxBytes { get; set; } = () => 4L << 30;

/// <summary>How long a transfer waits for the user's answer.</summary>
public TimeSpan DecisionTimeout { get; set; } = DefaultDecisionTimeout;

/// <summary>How long a byte may go missing before the connection is given up.</summary>
public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

/// <summary>Transfers allowed to wait for an answer at once.</summary>
public int MaxPending { get; set; } = 8;

/// <summary>Waiting transfers allowed from one sender.</summary>
public int MaxPendingPerPeer { get; set; } = 2;

/// <summary>Transfers allowed to run at once.</summary>
public int MaxConcurrent { get; set; } = 4;

/// <summary>
/// How long a sender waits before trying again after being
/// declined — the file manager offering the same file again inside this
/// window is refused without being asked. Measured in ticks, not
/// date arithmetic.
/// </summary>
public TimeSpan DeclineCooldown { get; set; } = TimeSpan.FromSeconds(15);

/// <summary>
/// How much disk a successful transfer leaves free afterwards.
/// </summary>
public long KeepFreeBytes { get; set; } = 100L * 1024 * 1024;

/// <summary>
/// How much free space the disk holding a directory has, in bytes — asked
/// here instead of calling <c>DriveInfo</c> directly, so tests can fake
/// the disk.
/// </summary>
public Func<string, long> FreeSpace { get; set; } = DefaultFreeSpace;

/// <summary>
/// How many connections may be running at once — a flood of idle
/// connects must not take the process down.
/// </summary>
public int MaxConnections { get; set; } = 64;

/// <summary>
/// The address the listener ended up on — useful when the port is 0.
/// </summary>
public IPEndPoint LocalEndPoint => (IPEndPoint)listener.LocalEndpoint;

/// <summary>
/// A new transfer arrived and is waiting — listeners decide whether to
/// ask the user; until one does, the sender waits up to
/// <see cref="DecisionTimeout"/>.
/// </summary>
public event Action<FileOfferInfo>? Offered;

/// <summary>
/// A transfer moved further along — being received or finished.
/// </summary>
public event Action<FileOfferInfo>? Changed;

/// <summary>
/// Creates a listener on the given address.
/// </summary>
/// <param name="bind">The address and port to listen on.</param>
public FileDropService(IPEndPoint bind)
{
listener = new TcpListener(bind);
}

/// <summary>
/// Starts accepting connections.
/// </summary>
public void Start()
{
listener.Start();
// clean up partial files left by a previous run — this service
// is the only writer of these names
CleanStalePartialFiles();
_ = Task.Run(AcceptLoop);
}

/// <summary>
/// Deletes leftover partials older than a day — younger ones may belong
/// to a transfer that is still running.
/// </summary>
void CleanStalePartialFiles()
{
try
{
{ var directory = Directory(); if (!System.IO.Directory.Exists(directory)) return;
foreach (var path in System.IO.Directory.GetFiles(directory, ".*.part"))
{
// A matching name is 1 + 32 + 5 = 38 characters: a dot, a GUID in "N" format, then ".part", as
// HandleAsync names partial files.
var name = System.IO.Path.GetFileName(path);
// ".{32 hex}.part" — nothing else of this shape exists
if (name.Length != 38 || !name[1..33].All(Uri.IsHexDigit)) continue;

// Files written within the last day are kept.
if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-1))
TryDelete(path);
}
}
}
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
{
// cleaning is best-effort: a folder that cannot be searched
// simply keeps its leftovers, and the service still starts
}
}

/// <summary>
/// Shuts the listener down and stops accepting connections.
/// </summary>
public void Dispose()
{
{ stop.Cancel();
try { listener.Stop(); } catch (SocketException) { }
// Waiting transfers stop waiting instead of holding their senders until DecisionTimeout.
lock (gate) foreach (var p in pending.Values) p.Decision.TrySetResult(false);
}
}

/// <summary>
/// Pending offers, oldest first — which is what the screen wants,
/// without relying on the dictionary's arbitrary order.
/// </summary>
public IReadOnlyList<FileOfferInfo> PendingOffers()
{
// Copied under the lock so callers can enumerate it without holding the lock.
lock (gate) return [.. pending.Values.Select(p => p.Info).OrderBy(c => c.CreatedAt)];
}

/// <summary>
/// Transfers that have already finished, newest first.
/// </summary>
public IReadOnlyList<FileOfferInfo> RecentOffers()
{
lock (gate) return [.. recent];
}

/// <summary>
/// Transfers currently being received, oldest first.
/// </summary>
public IReadOnlyList<FileOfferInfo> ReceivingOffers()
{
lock (gate) return [.. receiving.Values.OrderBy(c => c.CreatedAt)];
}

/// <summary>
/// Answers a pending transfer and reports whether the answer was taken,
/// that is whether it was still waiting.
/// </summary>
/// <param name="id">The offer's id.</param>
/// <param name="accept">Whether to accept it.</param>
public bool Decide(string id, bool accept)
{
Pending? p;
// A null id becomes "" because Dictionary does not accept null keys.
lock (gate) pending.TryGetValue(id ?? "", out p);
// TrySetResult fails for a second answer; the first one stands.
return p is not null && p.Decision.TrySetResult(accept);
}

async Task AcceptLoop()
{
while (!stop.IsCancellationRequested)
{
TcpClient client;
try
{
client = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false);
}
catch (OperationCanceledException)
{
break;
}
catch (ObjectDisposedException)
{
break;
}
catch (SocketException)
{
if (stop.IsCancellationRequested) break;
// A short pause keeps a repeating accept error from spinning the loop.
await Task.Delay(200).ConfigureAwait(false);
continue;
}

// Increment first, then compare, so two accepts racing at the limit cannot both get in; the one
// over the limit undoes its own increment.
if (Interlocked.Increment(ref connections) > MaxConnections)
{
Interlocked.Decrement(ref connections);
client.Dispose();
continue;
}
// the handler owns the connection count from here on
_ = Task.Run(async () =>
{
try { await HandleAsync(client).ConfigureAwait(false); }
finally { Interlocked.Decrement(ref connections); }
});
}
}

async Task HandleAsync(TcpClient client)
{
FileOfferInfo? offer = null;
string? partialPath = null;
var counted = false;
try
{
using (client)
{
client.NoDelay = true;
var stream = client.GetStream();
var token = stop.Token;
var remote = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
// Dual-mode sockets report IPv4 senders as IPv4-mapped IPv6 addresses; mapping back lets
// ResolvePeer see the plain IPv4 address.
if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();

var peer = ResolvePeer(remote);
var mode = Mode();
// Off is answered before the sender is checked, so unknown senders also learn the service is off.
if (mode == FileDropMode.Off)
{
await Refuse(stream, "off", token, client).ConfigureAwait(false);
return;
}
if (peer is null)
{
await Refuse(stream, "unknown_sender", token, client).ConfigureAwait(false);
return;
}

var frame = await FileDropWire.ReadLineAsync(stream, 1024,
IdleTimeout, token).ConfigureAwait(false);
if (!FileDropWire.TryParseHeader(frame, out var size, out var rawName))
{
await Refuse(stream, "bad_request", token, client).ConfigureAwait(false);
return;
}
var name = FileDropNames.Sanitize(rawName);
if (name.Length == 0)
{
await Refuse(stream, "bad_name", token, client).ConfigureAwait(false);
return;
}
if (size > MaxBytes())
{
await Refuse(stream, "too_big", token, client).ConfigureAwait(false);
return;
}
var directory = Directory();
if (!FreeSpaceOk(directory, size))
{
await Refuse(stream, "disk", token, client).ConfigureAwait(false);
return;
}
// The slot is taken before asking the user, so transfers still waiting for an answer count toward
// MaxConcurrent too.
if (Interlocked.Increment(ref active) > MaxConcurrent)
{
Interlocked.Decrement(ref active);
await Refuse(stream, "busy", token, client).ConfigureAwait(false);
return;
}
// Marks that this handler holds an active slot, so the finally block gives back only a slot it
// actually took.
counted = true;

var info = new FileOfferInfo
{
Id = Guid.NewGuid().ToString("N"),
PeerId = peer.Id,
PeerName = peer.Name ?? "",
PeerIp = remote.ToString(),
FileName = name,
Size = size,
};
offer = info;

if (mode == FileDropMode.Ask &&
await AskAsync(info, token).ConfigureAwait(false) is { } rejection)
{
await Refuse(stream, rejection, token, client).ConfigureAwait(false);
return;
}

// `receiving` first, own lock section — a finished transfer must never
// appear in both lists at once
info.State = FileOfferState.Receiving;
// Listed as receiving before OK is sent, so the screen shows the transfer before any bytes can
// arrive.
lock (gate) receiving[info.Id] = info;
Changed?.Invoke(info);

// only now has anyone agreed
await FileDropWire.WriteLineAsync(stream, "OK", token).ConfigureAwait(false);

// The folder is created only once a transfer has been accepted.
System.IO.Directory.CreateDirectory(directory);

// A random GUID name with a leading dot, in the shape CleanStalePartialFiles looks for; CreateNew
// in ReceiveAsync fails rather than reuse an existing file.
partialPath = System.IO.Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".part");
await ReceiveAsync(stream, info, partialPath, directory, token).ConfigureAwait(false);

// The partial file now has its final name; clearing the path keeps the finally block from deleting
// anything.
partialPath = null;
Finish(info, FileOfferState.Received, "");
aldalix.libs.LoggerHelper.Instance.Info($"file received from {info.PeerName}: {info.SavedAs} ({info.Size} bytes)");
// after the file is safely in place: a sender that gets
// this word may forget the transfer, a sender that does not must not
await FileDropWire.WriteLineAsync(stream, "DONE", token).ConfigureAwait(false);
}
}
catch (Exception ex) when (ex is not OutOfMemoryException)
{
// Declined and timed-out offers were already finished by AskAsync, and Done ones by the normal
// path; only None or Receiving still need a Failed entry, so none is listed twice.
if (offer is FileOfferInfo info && info.State is FileOfferState.None or FileOfferState.Receiving)
Finish(info, FileOfferState.Failed, ex switch
{
TimeoutException => "timeout",
InvalidDataException => "checksum",
EndOfStreamException or IOException => "connection_lost",
_ => "error",
});
}
finally
{
if (counted) Interlocked.Decrement(ref active);
if (partialPath is not null) TryDelete(partialPath);
}
}

/// <summary>
/// Without a client there is no half-close or drain; ReceiveAsync calls it that way, and the
/// handler's using closes the connection afterwards.
/// </summary>
async Task Refuse(Stream stream, string reason, CancellationToken token,
TcpClient? client = null)
{
try
{
await FileDropWire.WriteLineAsync(stream, "NO " + reason, token)
.ConfigureAwait(false);
// half-close before reading the leftover: the client may
// still be writing its payload, and a closed socket with
// unread data aborts the stream under the reply just written
if (client is not null)
{
client.Client.Shutdown(SocketShutdown.Send);
var sink = new byte[2048];
using var drain = CancellationTokenSource
.CreateLinkedTokenSource(token);
// The drain gives up after one second, so a sender that keeps writing cannot hold the handler.
drain.CancelAfter(TimeSpan.FromSeconds(1));
while (await stream.ReadAsync(sink, drain.Token)
.ConfigureAwait(false) > 0) { }
}
}
catch (Exception ex) when (ex is IOException or ObjectDisposedException
or SocketException or OperationCanceledException)
{
// closing covers it
}
}

/// <summary>
/// Puts the transfer to the user and waits — returns <c>null</c> when
/// accepted, or the fixed token to reply with: <c>busy</c> when it cannot
/// be asked now, <c>declined</c> when declined, <c>no_answer</c> when the
/// window runs out, <c>off</c> when the service stops meanwhile.
/// </summary>
async Task<string?> AskAsync(FileOfferInfo offer, CancellationToken token)
{
var request = new Pending { Info = offer };
lock (gate)
{
// a sender that was just declined waits instead of reopening the dialog
if (declinedAt.TryGetValue(offer.PeerId, out var at) &&
Environment.TickCount64 - at < (long)DeclineCooldown.TotalMilliseconds)
return "busy";
// without these a flood of connects would pile up dialogs
// the user cannot get past
if (pending.Count >= MaxPending ||
pending.Values.Count(c => c.Info.PeerId == offer.PeerId) >= MaxPendingPerPeer)
return "busy";
// Registered before Offered fires, so a handler that calls Decide right away finds the entry.
pending[offer.Id] = request;
}
try
{
Offered?.Invoke(offer);
using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
timeout.CancelAfter(DecisionTimeout);
bool accepted;
try
{
accepted = await request.Decision.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
}
catch (OperationCanceledException)
{
// service stop looks different from the user never answering
if (token.IsCancellationRequested) return "off";
Finish(offer, FileOfferState.TimedOut, "no_answer");
return "no_answer";
}
if (accepted) return null;
// The cooldown is per sender, not per file: any offer from this peer within the window gets
// "busy".
lock (gate) declinedAt[offer.PeerId] = Environment.TickCount64;
Finish(offer, FileOfferState.Declined, "");
return "declined";
}
finally
{
// Removed on every exit, so a late Decide for this offer returns false.
lock (gate) pending.Remove(offer.Id);
}
}

async Task ReceiveAsync(Stream stream, FileOfferInfo offer,
string partial, string directory, CancellationToken token)
{
await using (var file = new FileStream(partial, FileMode.CreateNew,
FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
{
using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
var buffer = ArrayPool<byte>.Shared.Rent(81920);
try
{
// Reads exactly Size bytes; capping each read at what is left keeps the trailing digest out of the
// file.
var left = offer.Size;
while (left > 0)
{
var n = await FileDropWire.ReadAsync(stream, buffer, 0,
(int)Math.Min(left, buffer.Length), IdleTimeout, token)
.ConfigureAwait(false);
if (n == 0) throw new EndOfStreamException();
await file.WriteAsync(buffer.AsMemory(0, n), token)
.ConfigureAwait(false);
sha.AppendData(buffer, 0, n);
left -= n;
// Interlocked because other threads read progress while this one writes it.
Interlocked.Add(ref offer.ReceivedBytes, n);
}

// After the payload the sender sends its 32-byte SHA-256.
var digest = new byte[32];
await FileDropWire.ReadExactAsync(stream, digest, digest.Length,
IdleTimeout, token).ConfigureAwait(false);
if (!CryptographicOperations.FixedTimeEquals(digest, sha.GetHashAndReset()))
{
// a refusal here is what makes the failure reportable to the sender
await Refuse(stream, "checksum", token).ConfigureAwait(false);
throw new InvalidDataException("checksum");
}
// Flushed before the stream is closed and the file moved, so a write error ends the transfer as
// failed.
await file.FlushAsync(token).ConfigureAwait(false);
}
finally { ArrayPool<byte>.Shared.Return(buffer); }
}

// claiming the name is a check then a move, not one step — the
// folder may be written by other processes, so retry
// when the name has been taken meanwhile
var root = System.IO.Path.GetFullPath(directory).TrimEnd(System.IO.Path.DirectorySeparatorChar);
// MaxRecent (20) doubles as the number of name attempts.
for (var attempt = 0; attempt < MaxRecent; attempt++)
{
var target = FileDropNames.Unique(directory, offer.FileName);
// the result is checked again rather than trusted
if (System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(target)) != root)
throw new InvalidOperationException("path");
try
{
File.Move(partial, target, overwrite: false);
offer.SavedAs = System.IO.Path.GetFileName(target);
return;
}
catch (IOException) when (File.Exists(target))
{
}
}
throw new IOException("no free file name");
}

void Finish(FileOfferInfo offer, FileOfferState state, string error)
{
offer.State = state;
offer.Error = error;
lock (gate)
{
receiving.Remove(offer.Id);
recent.AddFirst(offer);
while (recent.Count > MaxRecent) recent.RemoveLast();
}
Changed?.Invoke(offer);
}

/// <summary>
/// Whether accepting a file this size still leaves the configured
/// margin — only sizes claimed in the header are checked, there is no
/// way to know in advance what a sender will or will not deliver.
/// </summary>
bool FreeSpaceOk(string directory, long size)
{
// For example, 1 GiB free and a 900 MiB file leave 124 MiB, which passes the default 100 MiB
// margin; a 950 MiB file leaves 74 MiB and is refused.
try { return FreeSpace(directory) - size >= KeepFreeBytes; }
catch (Exception) { return true; } // checking is best-effort, never block a transfer
}

static long DefaultFreeSpace(string directory)
{
var full = System.IO.Path.GetFullPath(directory);
return new DriveInfo(System.IO.Path.GetPathRoot(full)!).AvailableFreeSpace;
}

static void TryDelete(string path)
{
try { File.Delete(path); }
catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
}
}

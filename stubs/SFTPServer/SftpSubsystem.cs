// Stand-in for the SFTP server library's protocol engine (SFTPServer.Services.SftpSubsystem):
// SFTP version 3 over an ISftpChannel, confined to a root folder.
using System.Buffers.Binary;
using System.Text;

namespace SFTPServer.Services;

public sealed class SftpSubsystem
{
    private const byte Init = 1, Version = 2, Open = 3, Close = 4, Read = 5, Write = 6, Lstat = 7, Fstat = 8, SetStat = 9, FSetStat = 10,
        OpenDir = 11, ReadDir = 12, Remove = 13, MkDir = 14, RmDir = 15, RealPath = 16, Stat = 17, Rename = 18,
        Status = 101, HandleReply = 102, Data = 103, Name = 104, Attrs = 105;
    private const uint Ok = 0, Eof = 1, NoSuchFile = 2, PermissionDenied = 3, Failure = 4, OpUnsupported = 8;

    private readonly ISftpChannel channel;
    private readonly string root;
    private readonly UserAccount? account;
    private readonly MemoryStream pending = new();
    private readonly Dictionary<string, object> handles = new();
    private int nextHandle;

    private SftpSubsystem(ISftpChannel channel, string root, UserAccount? account)
    {
        this.channel = channel;
        this.root = Path.GetFullPath(root);
        this.account = account;
        channel.DataReceived += (_, data) => OnData(data);
        channel.EofReceived += (_, _) => End();
        channel.CloseReceived += (_, _) => End();
    }

    /// <summary>Serves SFTP on the channel for a local user with full rights under root.</summary>
    public static SftpSubsystem CreateForChannel(ISftpChannel channel, string root, string clientUser, string user)
        => new(channel, root, null);

    /// <summary>Serves SFTP on the channel for one account of the server, with its rights.</summary>
    public static SftpSubsystem CreateForAccount(ISftpChannel channel, UserAccount account)
        => new(channel, account.HomeDirectory, account);

    private void End()
    {
        foreach (var handle in handles.Values) (handle as IDisposable)?.Dispose();
        handles.Clear();
        try { channel.SendClose(0); } catch { }
    }

    private void OnData(byte[] data)
    {
        pending.Write(data);
        var buffer = pending.GetBuffer();
        int offset = 0, length = (int)pending.Length;
        while (length - offset >= 4)
        {
            int size = (int)BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset));
            if (length - offset - 4 < size) break;
            Handle(buffer.AsSpan(offset + 4, size).ToArray());
            offset += 4 + size;
        }
        var rest = buffer.AsSpan(offset, length - offset).ToArray();
        pending.SetLength(0);
        pending.Write(rest);
    }

    private void Handle(byte[] packet)
    {
        var reader = new Reader(packet);
        byte type = reader.Byte();
        if (type == Init) { Send(new Writer(Version).UInt(3)); return; }
        uint id = reader.UInt();
        try
        {
            switch (type)
            {
                case RealPath:
                    var real = Virtual(Local(reader.String()));
                    Send(new Writer(Name).UInt(id).UInt(1).String(real).String(real).Attributes(null));
                    break;
                case Stat: case Lstat:
                    var path = Local(reader.String());
                    FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
                    if (!info.Exists) { StatusReply(id, NoSuchFile, "No such file"); break; }
                    Send(new Writer(Attrs).UInt(id).Attributes(info));
                    break;
                case Fstat:
                    if (handles.GetValueOrDefault(reader.String()) is FileStream open) Send(new Writer(Attrs).UInt(id).Attributes(new FileInfo(open.Name)));
                    else StatusReply(id, Failure, "Bad handle");
                    break;
                case OpenDir:
                    var dir = Local(reader.String());
                    if (!Directory.Exists(dir)) { StatusReply(id, NoSuchFile, "No such directory"); break; }
                    if (account is { CanDownload: false }) { StatusReply(id, PermissionDenied, "Permission denied"); break; }
                    SendHandle(id, new Queue<FileSystemInfo>(new DirectoryInfo(dir).EnumerateFileSystemInfos()));
                    break;
                case ReadDir:
                    if (handles.GetValueOrDefault(reader.String()) is not Queue<FileSystemInfo> entries) { StatusReply(id, Failure, "Bad handle"); break; }
                    if (entries.Count == 0) { StatusReply(id, Eof, "End of directory"); break; }
                    var batch = new List<FileSystemInfo>();
                    while (entries.Count > 0 && batch.Count < 100) batch.Add(entries.Dequeue());
                    var names = new Writer(Name).UInt(id).UInt((uint)batch.Count);
                    foreach (var entry in batch)
                        names.String(entry.Name).String(LongName(entry)).Attributes(entry);
                    Send(names);
                    break;
                case Open:
                    var file = Local(reader.String());
                    uint flags = reader.UInt();
                    bool write = (flags & 2) != 0;
                    if (write ? account is { CanUpload: false } || (File.Exists(file) && account is { CanOverwrite: false }) : account is { CanDownload: false })
                    { StatusReply(id, PermissionDenied, "Permission denied"); break; }
                    var mode = (flags & 8) != 0 ? ((flags & 32) != 0 ? FileMode.CreateNew : (flags & 16) != 0 ? FileMode.Create : FileMode.OpenOrCreate) : FileMode.Open;
                    SendHandle(id, new FileStream(file, mode, write ? ((flags & 1) != 0 ? FileAccess.ReadWrite : FileAccess.Write) : FileAccess.Read));
                    break;
                case Read:
                    var readHandle = handles.GetValueOrDefault(reader.String()) as FileStream;
                    ulong readOffset = reader.ULong();
                    uint readLength = Math.Min(reader.UInt(), 32768);
                    if (readHandle is null) { StatusReply(id, Failure, "Bad handle"); break; }
                    readHandle.Position = (long)readOffset;
                    var chunk = new byte[readLength];
                    int got = readHandle.Read(chunk);
                    if (got == 0) StatusReply(id, Eof, "End of file");
                    else Send(new Writer(Data).UInt(id).Bytes(chunk.AsSpan(0, got)));
                    break;
                case Write:
                    var writeHandle = handles.GetValueOrDefault(reader.String()) as FileStream;
                    ulong writeOffset = reader.ULong();
                    var bytes = reader.Bytes();
                    if (writeHandle is null) { StatusReply(id, Failure, "Bad handle"); break; }
                    writeHandle.Position = (long)writeOffset;
                    writeHandle.Write(bytes);
                    StatusReply(id, Ok, "OK");
                    break;
                case Close:
                    var closing = reader.String();
                    if (handles.Remove(closing, out var handle)) (handle as IDisposable)?.Dispose();
                    StatusReply(id, Ok, "OK");
                    break;
                case Remove:
                    if (account is { CanDelete: false }) { StatusReply(id, PermissionDenied, "Permission denied"); break; }
                    File.Delete(Local(reader.String()));
                    StatusReply(id, Ok, "OK");
                    break;
                case MkDir:
                    if (account is { CanCreateDirectory: false }) { StatusReply(id, PermissionDenied, "Permission denied"); break; }
                    Directory.CreateDirectory(Local(reader.String()));
                    StatusReply(id, Ok, "OK");
                    break;
                case RmDir:
                    if (account is { CanDelete: false }) { StatusReply(id, PermissionDenied, "Permission denied"); break; }
                    Directory.Delete(Local(reader.String()));
                    StatusReply(id, Ok, "OK");
                    break;
                case Rename:
                    if (account is { CanUpload: false }) { StatusReply(id, PermissionDenied, "Permission denied"); break; }
                    var from = Local(reader.String());
                    var to = Local(reader.String());
                    if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
                    StatusReply(id, Ok, "OK");
                    break;
                case SetStat: case FSetStat:
                    StatusReply(id, Ok, "OK");
                    break;
                default:
                    StatusReply(id, OpUnsupported, "Unsupported");
                    break;
            }
        }
        catch (UnauthorizedAccessException) { StatusReply(id, PermissionDenied, "Permission denied"); }
        catch (FileNotFoundException) { StatusReply(id, NoSuchFile, "No such file"); }
        catch (DirectoryNotFoundException) { StatusReply(id, NoSuchFile, "No such file"); }
        catch (Exception ex) { StatusReply(id, Failure, ex.Message); }
    }

    /// <summary>Maps a client path into root; paths cannot leave it.</summary>
    private string Local(string path)
    {
        var parts = new List<string>();
        foreach (var part in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
            parts.Add(part);
        }
        return Path.Combine([root, .. parts]);
    }

    private string Virtual(string local)
    {
        var relative = Path.GetRelativePath(root, local).Replace('\\', '/');
        return relative == "." ? "/" : "/" + relative;
    }

    private static string LongName(FileSystemInfo entry)
        => $"{(entry is DirectoryInfo ? 'd' : '-')}rw-r--r-- 1 owner group {(entry is FileInfo f ? f.Length : 0),8} {entry.LastWriteTime:MMM dd HH:mm} {entry.Name}";

    private void SendHandle(uint id, object value)
    {
        var name = (nextHandle++).ToString();
        handles[name] = value;
        Send(new Writer(HandleReply).UInt(id).String(name));
    }

    private void StatusReply(uint id, uint code, string message) => Send(new Writer(Status).UInt(id).UInt(code).String(message).String(""));

    private void Send(Writer writer) => channel.SendData(writer.ToPacket());

    private sealed class Reader(byte[] data)
    {
        private int position;
        public byte Byte() => data[position++];
        public uint UInt() { var v = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(position)); position += 4; return v; }
        public ulong ULong() { var v = BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(position)); position += 8; return v; }
        public byte[] Bytes() { int n = (int)UInt(); var v = data.AsSpan(position, n).ToArray(); position += n; return v; }
        public string String() => Encoding.UTF8.GetString(Bytes());
    }

    private sealed class Writer
    {
        private readonly MemoryStream body = new();
        public Writer(byte type) => body.WriteByte(type);
        public Writer UInt(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); body.Write(b); return this; }
        public Writer ULong(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, value); body.Write(b); return this; }
        public Writer Bytes(ReadOnlySpan<byte> value) { UInt((uint)value.Length); body.Write(value); return this; }
        public Writer String(string value) => Bytes(Encoding.UTF8.GetBytes(value));
        public Writer Attributes(FileSystemInfo? info)
        {
            if (info is null) return UInt(0);
            UInt(1 | 4 | 8);
            ULong(info is FileInfo file ? (ulong)file.Length : 0);
            UInt(info is DirectoryInfo ? 0x41EDu : 0x81A4u);
            var time = (uint)new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
            return UInt(time).UInt(time);
        }
        public byte[] ToPacket()
        {
            var packet = new byte[4 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)body.Length);
            body.ToArray().CopyTo(packet, 4);
            return packet;
        }
    }
}

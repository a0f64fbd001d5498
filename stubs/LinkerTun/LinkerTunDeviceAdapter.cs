// Replacement for the linker.tun library's LinkerTunDeviceAdapter (a tun/Wintun device adapter that no
// package registry serves), with only the members the VPN calls. On Linux, Setup makes the kernel's tun
// device by its name (/dev/net/tun), gives it its address, prefix and MTU and brings it up with `ip`;
// routes go on it; the packets the host sends into the device are read, the packets the VPN writes go
// to the host, and Shutdown closes the device, which removes it. With InMemory (tests only) there is no
// kernel device: packets the host would send are handed in with Inject and come out of Delivered.
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;

namespace linker.tun;

public sealed class LinkerTunDeviceAdapter : IDisposable
{
    const int O_RDWR = 2, EINTR = 4;
    const short IFF_TUN = 0x0001, IFF_NO_PI = 0x1000, POLLIN = 1;
    const ulong TUNSETIFF = 0x400454ca;

    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] static extern int ioctl(int fd, ulong request, byte[] ifreq);
    [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, ulong count, int timeout);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] static extern unsafe nint write(int fd, byte* buffer, nint count);

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int Fd; public short Events, Revents; }

    Channel<byte[]> fromHost = Channel.CreateUnbounded<byte[]>();
    Channel<byte[]> toHost = Channel.CreateUnbounded<byte[]>();
    readonly List<string> routes = [];
    int fd = -1;
    Thread? reader;
    volatile bool reading;

    /// <summary>No kernel device: packets stay in memory (Inject / Delivered). For tests only.</summary>
    public bool InMemory { get; init; }

    public string Name { get; private set; } = string.Empty;
    public IPAddress Address { get; private set; } = IPAddress.Any;
    public byte PrefixLength { get; private set; }
    public int Mtu { get; private set; }
    public bool Running { get; private set; }

    public IReadOnlyList<string> Routes
    {
        get { lock (routes) return [.. routes]; }
    }

    /// <summary>Brings the device up with its address; false with a reason when it cannot.</summary>
    public bool Setup(string name, IPAddress address, byte prefixLength, int mtu, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(name) || address.Equals(IPAddress.Any) || prefixLength > 32)
        {
            error = "invalid device settings";
            return false;
        }
        if (!InMemory)
        {
            // A new name is a new device; the same name keeps the device and gets the new address.
            if (fd >= 0 && name != Name)
                Close();
            if (fd < 0 && !Open(name, out error))
                return false;
            error = Ip("addr", "flush", "dev", name) ?? Ip("addr", "add", $"{address}/{prefixLength}", "dev", name)
                ?? Ip("link", "set", "dev", name, "mtu", mtu.ToString(), "up") ?? string.Empty;
            if (error.Length > 0)
            {
                Close();
                return false;
            }
            // Taking the address away took the routes on the device with it.
            lock (routes) foreach (var cidr in routes) Ip("route", "replace", cidr, "dev", name);
        }
        if (!Running)
        {
            fromHost = Channel.CreateUnbounded<byte[]>();
            toHost = Channel.CreateUnbounded<byte[]>();
        }
        (Name, Address, PrefixLength, Mtu, Running) = (name, address, prefixLength, mtu, true);
        if (!InMemory && reader is null)
        {
            reading = true;
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "tun " + name };
            reader.Start((fd, fromHost.Writer));
        }
        return true;
    }

    public void Shutdown()
    {
        Running = false;
        lock (routes) routes.Clear();
        Close();
        fromHost.Writer.TryComplete();
        toHost.Writer.TryComplete();
    }

    public void AddRoute(string cidr)
    {
        lock (routes)
        {
            if (routes.Contains(cidr))
                return;
            routes.Add(cidr);
            if (fd >= 0)
                Ip("route", "replace", cidr, "dev", Name);
        }
    }

    public void DelRoute(string cidr)
    {
        lock (routes)
            if (routes.Remove(cidr) && fd >= 0)
                Ip("route", "del", cidr, "dev", Name);
    }

    /// <summary>The next packet the host sent into the tunnel; null once the device is down.</summary>
    public async ValueTask<byte[]?> ReadAsync(CancellationToken token)
    {
        try
        {
            return await fromHost.Reader.ReadAsync(token).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            return null;
        }
    }

    /// <summary>Hands a packet to the host; false when the device is down.</summary>
    public unsafe bool Write(ReadOnlyMemory<byte> packet)
    {
        if (!Running)
            return false;
        if (InMemory)
            return toHost.Writer.TryWrite(packet.ToArray());
        fixed (byte* start = packet.Span)
            return write(fd, start, packet.Length) == packet.Length;
    }

    /// <summary>What the host would send into the tunnel (InMemory).</summary>
    public bool Inject(byte[] packet) => Running && fromHost.Writer.TryWrite(packet);

    /// <summary>What the tunnel handed to the host (InMemory).</summary>
    public ChannelReader<byte[]> Delivered => toHost.Reader;

    public void Dispose() => Shutdown();

    bool Open(string name, out string error)
    {
        error = string.Empty;
        if (!OperatingSystem.IsLinux())
        {
            error = "tun devices are made on Linux only";
            return false;
        }
        var handle = open("/dev/net/tun", O_RDWR);
        if (handle < 0)
        {
            error = $"cannot open /dev/net/tun: {Marshal.GetLastPInvokeErrorMessage()}";
            return false;
        }
        // struct ifreq: the name, then the flags.
        var request = new byte[40];
        Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, 15), request, 0);
        BitConverter.TryWriteBytes(request.AsSpan(16), (short)(IFF_TUN | IFF_NO_PI));
        if (ioctl(handle, TUNSETIFF, request) < 0)
        {
            error = $"cannot create tun device {name}: {Marshal.GetLastPInvokeErrorMessage()}";
            close(handle);
            return false;
        }
        fd = handle;
        return true;
    }

    /// <summary>Stops the reader and closes the device; the kernel removes it with its addresses and routes.</summary>
    void Close()
    {
        reading = false;
        reader?.Join();
        reader = null;
        if (fd >= 0)
            close(fd);
        fd = -1;
    }

    void ReadLoop(object? state)
    {
        var (handle, writer) = ((int, ChannelWriter<byte[]>))state!;
        var buffer = new byte[65536];
        while (reading)
        {
            // Polled with a timeout, so Close is seen before the descriptor is closed.
            var ready = new PollFd { Fd = handle, Events = POLLIN };
            if (poll(ref ready, 1, 200) <= 0)
                continue;
            var n = read(handle, buffer, buffer.Length);
            if (n > 0)
                writer.TryWrite(buffer[..(int)n]);
            else if (n < 0 && Marshal.GetLastPInvokeError() != EINTR)
                break;
        }
    }

    /// <summary>Runs ip with the arguments; null when it succeeded, else what it said.</summary>
    static string? Ip(params string[] args)
    {
        var info = new ProcessStartInfo("ip") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(info)!;
            var said = process.StandardError.ReadToEnd().Trim();
            process.WaitForExit();
            return process.ExitCode == 0 ? null : $"'ip {string.Join(' ', args)}' failed: {said}";
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return $"cannot run ip: {e.Message}";
        }
    }
}

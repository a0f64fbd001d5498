// Stand-in for the SFTP server library's channel contract (SFTPServer.Services.ISftpChannel).
namespace SFTPServer.Services;

/// <summary>The byte pipe an SFTP subsystem talks over: an SSH channel or a helper's standard streams.</summary>
public interface ISftpChannel
{
    event EventHandler<byte[]>? DataReceived;
    event EventHandler? EofReceived;
    event EventHandler? CloseReceived;

    void SendData(byte[] data);
    void SendEof();
    void SendClose(uint? exitCode = null);
}

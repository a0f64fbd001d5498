namespace aldalix.libs;

/// <summary>
/// First byte of a session handshake packet. Data datagrams use the top nibble
/// <see cref="SecureSession.DataType"/> instead, so these values stay below 0x10.
/// </summary>
public enum SessionMessage : byte
{
    Confirm = 0x03,
}

/*
 * Each state has an explicit number, with NotStarted as the default zero value.
 */
namespace WelleLia.Enums;

/// <summary>Channel life state.</summary>
public enum ConnectionStatus
{
    NotStarted = 0,
    Connected = 1,
    Connecting = 2,
    Disconnected = 3
}

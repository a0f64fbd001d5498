/*
 * Status values for airplane rotation; Disabled, the first member, is the default zero value.
 */
namespace WelleLia.Mobile.Airplane;

public enum AirplaneRotationState
{
    Disabled,
    InvalidInterval,
    WaitingForTunnel,
    Scheduled,
    Rotating
}

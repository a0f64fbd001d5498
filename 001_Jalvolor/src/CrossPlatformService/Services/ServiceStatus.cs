namespace CrossPlatformService.Services;

public enum ServiceStatus
{
    NotInstalled,
    Stopped,
    Running,
    Unknown
}

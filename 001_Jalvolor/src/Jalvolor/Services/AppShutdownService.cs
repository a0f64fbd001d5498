/*
 * Stops the client and resets shared state, and asks the user to confirm before logout or quit.
 * ShutdownClientAsync stops the VPN session and the client, then clears the StaticValues flags,
 * user and session objects, token, IP and tunnel and VPN state. QuitAsync runs that cleanup, then
 * closes the application.
 */
using WelleLia;
using WelleLia.Services;
using WelleLia.StaticContent;

namespace Jalvolor.Services;

internal static class AppShutdownService
{
    /// <summary>
    /// The quit option is offered on every platform except iOS.
    /// </summary>
    public static bool IsQuitAvailable =>
        Microsoft.Maui.Devices.DeviceInfo.Platform != Microsoft.Maui.Devices.DevicePlatform.iOS;
    public static async Task<bool> ConfirmAsync(string title, string message)
    {
        // Uses the current Shell if there is one, otherwise the page of the application's first
        // window.
        var page = Microsoft.Maui.Controls.Shell.Current
            ?? Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
        if (page is null)
        {
            // With no page to show a dialog on, the action counts as confirmed.
            return true;
        }
        return await page.DisplayAlertAsync(title, message, "Yes", "No");
    }
    public static Task<bool> ConfirmQuitAsync() =>
        ConfirmAsync("Quit Jalvolor", "Are you sure?");
    public static async Task QuitAsync()
    {
        await ShutdownClientAsync();
        await Task.Delay(400);
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }
    public static async Task ShutdownClientAsync()
    {
        await VpnSession.StopAsync();
        new JalvolorClient().StopJalvolor();

        // Shared flags and values are reset only after both the VPN session and the client have
        // been stopped.
        StaticValues.isServiceStarted = false;
        StaticValues.isRefreshListViewStarted = false;
        StaticValues.tunnelCountCalled = false;

        StaticValues.userInfoStatic = new WelleLia.Models.UserInfo();
        StaticValues.sessionStatus = new WelleLia.Models.SessionStatus();

        StaticValues.authTokenStatic = string.Empty;
        StaticValues.ipAddress = string.Empty;

        StaticValues.ClearTunnelCount();
        StaticValues.ClearVpnState();
    }
}

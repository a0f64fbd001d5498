/*
 * Holds one read of the dashboard state, which TunnelListViewModel gets from
 * TunnelItemFactory.Build and copies into its bindable properties. Each Is...Visible flag is true
 * only when its text is non-empty.
 */
using Jalvolor.Models;
using WelleLia;
using WelleLia.StaticContent;
using Microsoft.Maui.Graphics;

namespace Jalvolor.Services;

public class TunnelDashboardSnapshot
{
    public string State { get; set; } = string.Empty;

    /// <summary>
    /// The color is read from ThemeService when the object is built, so it is Gray if no palette
    /// has been applied yet.
    /// </summary>
    public Color ConnectionColor { get; set; } = ThemeService.GetColor("LtRed");

    public string TunnelCountText { get; set; } = string.Empty;

    public string TokenName { get; set; } = string.Empty;

    public bool IsTokenNameVisible => !string.IsNullOrEmpty(TokenName);

    public string Plan { get; set; } = string.Empty;
    public bool IsPlanVisible => !string.IsNullOrEmpty(Plan);

    public string IP { get; set; } = string.Empty;
    public bool IsIPVisible => !string.IsNullOrEmpty(IP);
    public string Rotation { get; set; } = string.Empty;
    public bool IsRotationVisible => !string.IsNullOrEmpty(Rotation);

    /// <summary>
    /// This is the full, unfiltered list. The view model filters it for display.
    /// </summary>
    public List<TunnelItem> TunnelItems { get; set; } = new List<TunnelItem>();
}

using ZXing.Net.Maui.Controls;

namespace Jalvolor;

/// <summary>
/// Builds the MAUI app; the barcode reader registration is what lets the scanner page's camera view
/// work.
/// </summary>
public static class MauiProgram {
    public static MauiApp CreateMauiApp() {
        // Runs before the builder so VPN setup is done before any page or service exists; the
        // Wintun bridge is Windows-only.
        if (OperatingSystem.IsWindows()) {
            WelleLia.Mobile.Vpn.WindowsVpnManager.Configure();
        }
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseBarcodeReader()
            .ConfigureFonts(fonts => {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        return builder.Build();
    }
}

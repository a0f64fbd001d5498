// Stand-in for ZXing.Net.Maui.Controls' UseBarcodeReader: the real one registers the platform
// camera handlers; no platform camera exists here, so there is nothing to register.
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui.Controls;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
}

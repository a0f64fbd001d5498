using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace Jalvolor.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication, IXamlMetadataProvider
{
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        // Must run first so the XAML-declared application resources exist before MAUI starts.
        this.InitializeComponent();
    }

    /// <summary>
    /// Hands startup to the shared MAUI builder, so Windows uses the same services and pages as
    /// other platforms.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}

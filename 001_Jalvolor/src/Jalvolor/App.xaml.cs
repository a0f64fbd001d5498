/*
 * Builds the app's single shell window and starts navigation to the first page once that window
 * exists. It pauses the tunnel list page when the window loses focus or the app sleeps, and
 * resumes it when either comes back. A failed first navigation is logged, not thrown.
 */
using Jalvolor.Services;
using Microsoft.Extensions.Logging;

namespace Jalvolor;

public partial class App : Application {
    private readonly ILogger<App> _logger;

    public App(ILogger<App> logger) {
        _logger = logger;
        InitializeComponent();
        ThemeService.Initialize();
    }

    protected override Window CreateWindow(IActivationState? activationState) {
        var shell = new AppShell();
        var window = new Window(shell);

        // NavigateToInitialPageAsync returns early unless the window has a handler and shows this
        // shell, so it is called from Created rather than while the window is being built.
        window.Created += async (s, e) => {
            try {
                await shell.NavigateToInitialPageAsync();
            } catch (Exception ex) {
                // Logging here keeps the failure from escaping an async event handler, and leaves
                // the shell on its default page.
                _logger.LogError(ex, "Failed to navigate to the initial page.");
            }
        };

        window.Activated += (s, e) => {
            TunnelListPage.ResumeIfActive();
        };

        window.Deactivated += (s, e) => {
            TunnelListPage.PauseIfActive();
        };

        return window;
    }

    protected override void OnSleep() {
        TunnelListPage.PauseIfActive();
    }

    protected override void OnResume() {
        TunnelListPage.ResumeIfActive();
    }
}

using WelleLia;
using WelleLia.Enums;
using Jalvolor.ViewModels;

namespace Jalvolor;

public partial class AppShell : Shell {
    public AppShell() {
        InitializeComponent();
    }

    /// <summary>
    /// Does nothing unless this shell is the window's current page with a live handler; without a
    /// saved token the login page stays.
    /// </summary>
    public async Task NavigateToInitialPageAsync() {
        if (Window is not { } window || window.Handler is null || window.Page != this) {
            return;
        }

        if (LoginViewModel.TryGetSavedToken(out var token)) {
            // Starts the client only when it is not running (a fresh client reports NotStarted), so
            // reopening a window never starts a second connection.
            if (JalvolorClient.ConnectionStatus is ConnectionStatus.Disconnected or ConnectionStatus.NotStarted) {
                new JalvolorClient().StartJalvolor(token);
            }

            await GoToAsync("//TunnelListPage");
        }
    }
}

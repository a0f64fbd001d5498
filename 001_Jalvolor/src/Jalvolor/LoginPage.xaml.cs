/*
 * Takes an auth token by typing, clipboard auto-fill or QR scan, and goes to the tunnel list when
 * the view model reports a successful login. The view model is the XAML binding context, and the
 * page reacts to its LoginSucceeded and ScanRequested events. A scan pushes a modal scanner page
 * and waits on a TaskCompletionSource; the first of scan, cancel or leaving the page decides the
 * result.
 */
using Jalvolor.Services;
using Jalvolor.ViewModels;

namespace Jalvolor;

public partial class LoginPage : ContentPage {
    private readonly LoginViewModel _viewModel;
    private bool _scanInProgress;

    private const double MaxContentWidth = 420;

    public LoginPage() {
        InitializeComponent();
        // The cast throws if the XAML sets a binding context of any type other than
        // LoginViewModel.
        _viewModel = (LoginViewModel)BindingContext;
        _viewModel.LoginSucceeded += OnLoginSucceeded;
        _viewModel.ScanRequested += OnScanRequested;
        SizeChanged += (_, _) => {
            // Sizes of zero or less are skipped. A 1000-wide page gets a 420-wide grid, and a
            // 300-wide page gets a 300-wide grid.
            if (Width > 0) {
                ContentGrid.WidthRequest = Math.Min(Width, MaxContentWidth);
            }
        };
        UpdateThemeGlyph();
    }

    private void OnThemeToggleTapped(object? sender, TappedEventArgs e) {
        ThemeService.Toggle();
        UpdateThemeGlyph();
    }

    private void UpdateThemeGlyph() {
        SunIcon.IsVisible = ThemeService.IsDark;
        MoonIcon.IsVisible = !ThemeService.IsDark;
        SemanticProperties.SetDescription(
            ThemeToggleButton,
            ThemeService.IsDark ? "Switch to light theme" : "Switch to dark theme");
    }

    protected override async void OnAppearing() {
        base.OnAppearing();
        UpdateThemeGlyph();
        _viewModel.Reset();
        await _viewModel.TryAutoFillFromClipboardAsync();
    }

    private async void OnAuthTokenEntryFocused(object? sender, FocusEventArgs e) {
        await _viewModel.TryAutoFillFromClipboardAsync();
    }

    private async void OnLoginSucceeded() {
        await Shell.Current.GoToAsync("//TunnelListPage");
    }

    private async void OnScanRequested() {
        // This guard stops repeated scan requests from opening a second scanner while one is still
        // awaited.
        if (_scanInProgress) {
            return;
        }

        _scanInProgress = true;
        try {
            AuthTokenEntry.Unfocus();

            var permissionStatus = await Permissions.RequestAsync<Permissions.Camera>();
            if (permissionStatus != PermissionStatus.Granted) {
                await DisplayAlert(
                    "Camera permission required",
                    "Please grant camera access to scan the QR code.",
                    "OK");
                return;
            }

            var scannerPage = new BarcodeScannerPage();
            var tcs = new TaskCompletionSource<string?>();

            // TrySetResult lets only the first event decide the result. Later events, such as
            // Disappearing after the pop below, have no effect.
            scannerPage.CodeScanned += code => tcs.TrySetResult(code);
            scannerPage.Cancelled += () => tcs.TrySetResult(null);
            // A system back dismissal raises no Cancelled, so leaving the page counts as a cancel.
            scannerPage.Disappearing += (_, _) => tcs.TrySetResult(null);

            await Shell.Current.Navigation.PushModalAsync(scannerPage);
            var result = await tcs.Task;
            // Scanning stops before the pop. The pop runs only if the page is still stacked,
            // because a back dismissal has already removed it.
            scannerPage.StopScanning();
            if (Shell.Current.Navigation.ModalStack.Contains(scannerPage)) {
                await Shell.Current.Navigation.PopModalAsync();
            }

            // A cancelled or blank scan leaves the current token unchanged.
            if (!string.IsNullOrWhiteSpace(result)) {
                _viewModel.Token = result;
            }
        }
        finally {
            // The flag is cleared even when permission is denied or navigation throws.
            _scanInProgress = false;
        }
    }

    protected override void OnDisappearing() {
        base.OnDisappearing();
    }
}

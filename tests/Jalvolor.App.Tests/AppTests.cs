using System.Reflection;
using Jalvolor.Services;
using Jalvolor.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using WelleLia;
using WelleLia.Enums;
using WelleLia.Models;
using WelleLia.StaticContent;
using ZXing.Net.Maui.Controls;

namespace Jalvolor.App.Tests;

/// <summary>The app's jobs, driven through its own classes with TestPlatform in the platform's place.</summary>
public sealed class AppTests
{
    private const string Token = "abcdefghijklmnopqrstuvwxyz0123456";

    public AppTests()
    {
        TestPlatform.Ensure();
        TestPlatform.Preferences.ClearAll();
        TestPlatform.Clipboard.Text = null;
    }

    /// <summary>Builds the app through CreateMauiApp and opens its window as a platform would.</summary>
    private static async Task<(Microsoft.Maui.Controls.Application App, Window Window, AppShell Shell)> StartAppAsync()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        var app = (Microsoft.Maui.Controls.Application)mauiApp.Services.GetRequiredService<IApplication>();
        var context = new MauiContext(new PlatformServices(mauiApp.Services));
        var appHandler = new TestAppHandler();
        appHandler.SetMauiContext(context);
        app.Handler = appHandler;
        var window = (Window)((IApplication)app).CreateWindow(null!);
        var handler = new TestWindowHandler();
        handler.SetMauiContext(context);
        window.Handler = handler;
        // The platform's dialogs attach to the window once it has a handler.
        var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
        alerts.GetType().GetMethod("Subscribe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.Invoke(alerts, null);
        var shell = (AppShell)window.Page!;
        shell.Handler = new TestViewHandler();
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        await Task.Delay(200);
        return (app, window, shell);
    }

    private sealed class TestWindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
    {
        protected override object CreatePlatformElement() => new();
    }

    private sealed class TestViewHandler() : ViewHandler<IView, object>(new PropertyMapper<IView>())
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>Records the app's request to quit, which a platform would carry out.</summary>
    private sealed class TestAppHandler() : ElementHandler<IApplication, object>(new PropertyMapper<IApplication>(),
        new CommandMapper<IApplication, TestAppHandler> { ["Terminate"] = (_, _, _) => QuitRequested = true })
    {
        public static bool QuitRequested;
        protected override object CreatePlatformElement() => new();
    }

    /// <summary>The app's services plus the platform's alert dialog, which the user answers "Yes".</summary>
    private sealed class PlatformServices(IServiceProvider services) : IKeyedServiceProvider
    {
        private readonly Func<Page, Microsoft.Maui.Controls.Internals.AlertArguments, Task<bool>> alert = (_, _) => Task.FromResult(true);

        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey as string == "Microsoft.Maui.Controls.DisplayAlert" && serviceType.IsInstanceOfType(alert)
                ? alert
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No {serviceType}.");
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        for (int i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    [Fact(Timeout = 30000)]
    public async Task OpensLoginWithoutTokenAndDashboardWithOne()
    {
        new JalvolorClient().StopJalvolor();
        var (_, _, shell) = await StartAppAsync();
        Assert.DoesNotContain("TunnelListPage", shell.CurrentState?.Location?.ToString() ?? "");
        Assert.Equal(ConnectionStatus.NotStarted, JalvolorClient.ConnectionStatus);

        TestPlatform.Preferences.Set("Authtoken", Token, "Jalvolor");
        (_, _, shell) = await StartAppAsync();
        await WaitForAsync(() => shell.CurrentState?.Location?.ToString().Contains("TunnelListPage") == true);
        Assert.NotEqual(ConnectionStatus.NotStarted, JalvolorClient.ConnectionStatus);
        new JalvolorClient().StopJalvolor();
    }

    [Fact(Timeout = 30000)]
    public async Task TokenFromClipboardLogsInAndShortOneIsRefused()
    {
        var (_, window, shell) = await StartAppAsync();
        var page = new LoginPage();
        var model = (LoginViewModel)page.BindingContext;
        bool loggedIn = false;
        model.LoginSucceeded += () => loggedIn = true;

        model.Token = "too-short";
        model.LoginCommand.Execute(null);
        Assert.False(loggedIn);
        Assert.NotEmpty(model.ErrorMessage);
        Assert.False(LoginViewModel.TryGetSavedToken(out _));

        TestPlatform.Clipboard.Text = " " + Token + "\n";
        window.Page = page;
        page.SendAppearing();
        await WaitForAsync(() => model.Token == Token);
        window.Page = shell;
        model.LoginCommand.Execute(null);
        Assert.True(loggedIn);
        await WaitForAsync(() => shell.CurrentState?.Location?.ToString().Contains("TunnelListPage") == true);
        Assert.True(LoginViewModel.TryGetSavedToken(out var saved));
        Assert.Equal(Token, saved);
        new JalvolorClient().StopJalvolor();
    }

    [Fact(Timeout = 30000)]
    public async Task ScannerReportsTheDetectedCode()
    {
        await StartAppAsync();
        var scanner = new BarcodeScannerPage();
        string? scanned = null;
        scanner.CodeScanned += code => scanned = code;

        var pixels = new ZXing.BarcodeWriterPixelData
        {
            Format = ZXing.BarcodeFormat.QR_CODE,
            Options = new ZXing.Common.EncodingOptions { Width = 200, Height = 200, Margin = 2 }
        }.Write(Token);
        var camera = scanner.FindByName<CameraBarcodeReaderView>("CameraView");
        camera.ProcessFrame(pixels.Pixels, pixels.Width, pixels.Height);

        Assert.Equal(Token, scanned);
        Assert.False(camera.IsDetecting);
    }

    [Fact(Timeout = 30000)]
    public async Task ThemeTogglesAndIsKept()
    {
        await StartAppAsync();
        ThemeService.Apply(true);
        ThemeService.Toggle();
        Assert.False(ThemeService.IsDark);
        Assert.Equal(Microsoft.Maui.ApplicationModel.AppTheme.Light, Microsoft.Maui.Controls.Application.Current!.UserAppTheme);

        await StartAppAsync();
        Assert.False(ThemeService.IsDark);
    }

    [Fact(Timeout = 30000)]
    public async Task DashboardListsFiltersCopiesAndLogsOut()
    {
        var (_, window, shell) = await StartAppAsync();
        AppPreferencesService.AuthTokens.SaveToken(Token);
        StaticValues.userInfoStatic = new UserInfo { AuthTokenName = "home" };
        var web = Tunnel("http", "web.example", 0);
        var ssh = Tunnel("tcp", "ssh.example", 2222);
        StaticValues.sessionStatus = new SessionStatus();
        StaticValues.sessionStatus.UserTunnel[web.UserDomainGuidId] = web;
        StaticValues.sessionStatus.UserTunnel[ssh.UserDomainGuidId] = ssh;

        var page = new TunnelListPage();
        var model = (TunnelListViewModel)page.BindingContext;
        await model.RefreshAsync();
        Assert.Equal(2, model.TunnelItems.Count);
        Assert.Equal("home", model.TokenName);
        Assert.Equal(["All", "HTTP", "TCP"], model.FilterChips.Select(c => c.Label));

        model.SearchText = "ssh";
        Assert.Equal("ssh.example:2222", Assert.Single(model.TunnelItems).Https);
        model.SearchText = string.Empty;
        model.FilterChips.Single(c => c.Label == "HTTP").SelectCommand.Execute(null);
        var row = Assert.Single(model.TunnelItems);
        Assert.True(model.FilterChips.Single(c => c.Label == "HTTP").IsSelected);

        row.CopyUrlCommand!.Execute(null);
        await WaitForAsync(() => TestPlatform.Clipboard.Text == "https://web.example");

        // Sleep and resume stop and restart the 3-second polling of the page on screen.
        window.Page = page;
        page.SendAppearing();
        Assert.NotNull(RefreshLoop(model));
        ((IWindow)window).Deactivated();
        ((IWindow)window).Stopped();
        Assert.Null(RefreshLoop(model));
        ((IWindow)window).Resumed();
        ((IWindow)window).Activated();
        Assert.NotNull(RefreshLoop(model));

        window.Page = shell;
        shell.Handler ??= new TestViewHandler();
        await shell.GoToAsync("//TunnelListPage");
        new JalvolorClient().StartJalvolor(Token);
        bool loggedOut = false;
        model.LoggedOut += () => loggedOut = true;
        model.LogoutCommand.Execute(null);
        await WaitForAsync(() => loggedOut);
        await WaitForAsync(() => shell.CurrentState?.Location?.ToString().Contains("LoginPage") == true);
        Assert.False(LoginViewModel.TryGetSavedToken(out _));
        Assert.Empty(StaticValues.sessionStatus.UserTunnel);
        Assert.Null(RefreshLoop(model));
        // A connection left running would retry within a second and report Disconnected.
        await Task.Delay(1500);
        Assert.Equal(ConnectionStatus.NotStarted, JalvolorClient.ConnectionStatus);

        TestAppHandler.QuitRequested = false;
        model.ExitCommand.Execute(null);
        await WaitForAsync(() => TestAppHandler.QuitRequested);
    }

    private static object? RefreshLoop(TunnelListViewModel model) =>
        typeof(TunnelListViewModel).GetField("_refreshCts", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(model);

    private static ClientRelayPort Tunnel(string protocol, string domain, int port) => new()
    {
        UserDomainGuidId = Guid.NewGuid(),
        ProtocolType = protocol,
        ServerDomain = domain,
        ServerPort = port,
        LocalIp = "127.0.0.1",
        Port = 8080,
        TunnelStatus = "Connected",
        Ping = 20,
    };
}

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ControlServer;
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

    /// <summary>Starts the control and relay server stand-in for Token and points the client at it.</summary>
    private static ControlServer.ControlServer StartServer(params RelayTunnelOptions[] tunnels)
    {
        var options = new ControlServerOptions { Token = Token, UserName = "home" };
        options.Tunnels.AddRange(tunnels);
        var server = new ControlServer.ControlServer(options);
        server.Start();
        Environment.SetEnvironmentVariable("JALVOLOR_SOCKET_SERVER", $"tcp://127.0.0.1:{server.Port}");
        return server;
    }

    /// <summary>A loopback service that echoes what each connection sends.</summary>
    private static int StartEcho(TcpListener listener)
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = client.GetStream().CopyToAsync(client.GetStream()).ContinueWith(_ => client.Dispose());
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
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
    public async Task TokenFromClipboardIsFilledInAndShortOneIsRefused()
    {
        var (_, window, _) = await StartAppAsync();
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

    [Fact(Timeout = 60000)]
    public async Task DashboardListsFiltersCopiesAndLogsOut()
    {
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        var proxy = new RelayTunnelOptions { ProtocolType = "proxyhttp" };
        var ssh = new RelayTunnelOptions { ProtocolType = "tcp", Port = StartEcho(echo) };
        await using var server = StartServer(proxy, ssh);
        var (_, window, shell) = await StartAppAsync();
        var login = new LoginPage();
        var form = (LoginViewModel)login.BindingContext;
        bool loggedIn = false;
        form.LoginSucceeded += () => loggedIn = true;

        // A refused token stays on the login page with the server's reason, stopped and unsaved.
        form.Token = "refusedrefusedrefusedrefusedrefus";
        form.LoginCommand.Execute(null);
        await WaitForAsync(() => form.ErrorMessage == "Unknown token.");
        await Task.Delay(1500);
        Assert.Equal(ConnectionStatus.NotStarted, JalvolorClient.ConnectionStatus);
        Assert.False(loggedIn);
        Assert.False(LoginViewModel.TryGetSavedToken(out _));
        Assert.DoesNotContain("TunnelListPage", shell.CurrentState?.Location?.ToString() ?? "");

        form.Token = Token;
        form.LoginCommand.Execute(null);
        await WaitForAsync(() => shell.CurrentState?.Location?.ToString().Contains("TunnelListPage") == true);
        Assert.True(loggedIn);
        Assert.True(LoginViewModel.TryGetSavedToken(out var saved));
        Assert.Equal(Token, saved);

        var page = new TunnelListPage();
        var model = (TunnelListViewModel)page.BindingContext;
        // The client marks a tunnel "OK" at its first relay ping after the relay is up (every 15 s).
        for (int i = 0; i < 150 && model.OnlineCountText != "2"; i++)
        {
            await model.RefreshAsync();
            await Task.Delay(200);
        }
        Assert.Equal("2", model.OnlineCountText);
        Assert.Equal("home", model.TokenName);
        Assert.Equal(["All", "PROXYHTTP", "TCP"], model.FilterChips.Select(c => c.Label));

        // Bytes echoed through the tcp tunnel show as its rates.
        using (var visitor = new TcpClient())
        {
            await visitor.ConnectAsync(IPAddress.Loopback, server.Relays.Single(r => r.Options == ssh).PublicPort);
            var data = new byte[200_000];
            await visitor.GetStream().WriteAsync(data);
            await visitor.GetStream().ReadExactlyAsync(data);
        }
        await model.RefreshAsync();
        var row = model.TunnelItems.Single(t => t.TunnelId == ssh.TunnelId.ToString());
        Assert.True(row.IsOnline);
        Assert.True(row.UploadBytesPerSecond > 0 && row.DownloadBytesPerSecond > 0, row.TrafficText);
        Assert.NotEqual("0 B/s", model.TotalUploadText);

        model.SearchText = ssh.TunnelId.ToString();
        Assert.Equal("TCP", Assert.Single(model.TunnelItems).ProtocolType);
        model.SearchText = string.Empty;
        model.FilterChips.Single(c => c.Label == "PROXYHTTP").SelectCommand.Execute(null);
        row = Assert.Single(model.TunnelItems);
        Assert.True(model.FilterChips.Single(c => c.Label == "PROXYHTTP").IsSelected);

        row.CopyUrlCommand!.Execute(null);
        await WaitForAsync(() => TestPlatform.Clipboard.Text == row.Https && row.Https.StartsWith("127.0.0.1:"));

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
}

// Stand-in for the tunnel service's web API that the console client calls: the PIN exchange
// (a 6-digit PIN the signed-in owner gets on the site, traded once for the auth token) and the
// device terminal pairing (pair/start, pair/poll, unpair) with the owner's approval on the site,
// a viewer's connect request (connect, connect/poll) that the owner approves, after which the device
// is told through the control server to meet the viewer at its rendezvous node, and the network
// check's /serverip.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DeviceWebApi;

public static class WebApi
{
    private static readonly TimeSpan PinLifetime = TimeSpan.FromMinutes(5);

    /// <param name="control">The control server (also the rendezvous node) that reaches the devices; connect requests need it.</param>
    public static WebApplication Build(string[] args, ControlServer.ControlServer? control = null)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var pins = new ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)>();
        var devices = new ConcurrentDictionary<string, Device>();
        var connects = new ConcurrentDictionary<string, Connect>();

        // The network check: the address this request came from.
        app.MapGet("/serverip", (HttpContext context) => Results.Text(context.Connection.RemoteIpAddress?.MapToIPv4().ToString()));

        // The site: a signed-in owner asks for a PIN for one of their tokens.
        app.MapPost("/commonapi/pin", async (HttpRequest request) =>
        {
            var token = (await new StreamReader(request.Body).ReadToEndAsync()).Trim();
            if (token.Length != 33) return Results.BadRequest("Not an auth token.");
            string pin;
            do pin = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            while (!pins.TryAdd(pin, (token, DateTimeOffset.UtcNow + PinLifetime)));
            return Results.Text(pin);
        });

        // The client: a PIN is traded for its token once, while it has not expired.
        app.MapGet("/commonapi/bx88sR0h02/{pin}", (string pin) =>
            pins.TryRemove(pin, out var issued) && issued.Expires > DateTimeOffset.UtcNow
                ? Results.Text(issued.Token)
                : Results.NotFound());

        app.MapPost("/commonapi/device/pair/start", (PairStart start) =>
        {
            if (start.AuthToken is not { Length: 33 }) return Results.Json(new { error = "The auth token is not valid." });
            var device = new Device(Guid.NewGuid().ToString("N"), start.AuthToken, start.MachineName ?? string.Empty,
                RandomNumberGenerator.GetInt32(10000000, 100000000).ToString(), start.HostKeyBlob ?? string.Empty);
            devices[device.Id] = device;
            return Results.Json(new { deviceId = device.Id, code = device.Code });
        });

        // The site: the owner enters the code shown by the device.
        app.MapPost("/commonapi/devices/approve/{code}", (string code) =>
        {
            var device = devices.Values.FirstOrDefault(d => d.Code == code && d.TicketSecret == null);
            if (device == null) return Results.NotFound();
            device.TicketSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            return Results.Ok();
        });

        app.MapPost("/commonapi/device/pair/poll", (PairPoll poll) =>
            devices.TryGetValue(poll.DeviceId ?? string.Empty, out var device) && device.Token == poll.AuthToken
                ? Results.Json(device.TicketSecret == null
                    ? new { status = "pending", ticketSecret = (string?)null }
                    : new { status = "approved", ticketSecret = (string?)device.TicketSecret })
                : Results.Json(new { status = "expired", ticketSecret = (string?)null }));

        app.MapPost("/commonapi/device/unpair", (PairPoll poll) =>
            devices.TryGetValue(poll.DeviceId ?? string.Empty, out var device) && device.Token == poll.AuthToken
            && devices.TryRemove(device.Id, out _)
                ? Results.Json(new { status = "removed" })
                : Results.NotFound());

        // A viewer asks for a paired device by name; the owner approves it on the site.
        app.MapPost("/commonapi/device/connect", (ConnectStart start, HttpRequest request) =>
        {
            var device = devices.Values.FirstOrDefault(d => d.TicketSecret != null
                && (d.MachineName.Equals(start.DeviceName, StringComparison.OrdinalIgnoreCase) || d.Id == start.DeviceName));
            if (device == null) return Results.Json(new { status = "refused", error = $"No device named {start.DeviceName} has the terminal enabled." });
            var connect = new Connect(Guid.NewGuid().ToString("N"), Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), device);
            connects[connect.Id] = connect;
            return Results.Json(new
            {
                status = "pending",
                approveUrl = $"{request.Scheme}://{request.Host}/commonapi/devices/connect/approve/{connect.Id}",
                requestId = connect.Id,
                pollSecret = connect.PollSecret,
            });
        });

        // The site: the owner approves; the device is told to open the session at the rendezvous node.
        app.MapPost("/commonapi/devices/connect/approve/{id}", async (string id) =>
        {
            if (control == null || !connects.TryGetValue(id, out var connect) || connect.Session != null) return Results.NotFound();
            var secret = Convert.FromBase64String(connect.Device.TicketSecret!);
            string Sign(string text) => Convert.ToBase64String(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(text)));
            var sessionId = Guid.NewGuid().ToString("N");
            await control.SendCommandAsync("OpenTerminal",
                JsonSerializer.Serialize(new { K = Array.Empty<string>(), S = sessionId, M = Sign("open:" + sessionId + ":") }));
            connect.Session = new
            {
                node = "127.0.0.1", port = control.Port, sessionId, hostKeyBlob = connect.Device.HostKeyBlob, ticket = Sign("ticket:" + sessionId),
            };
            return Results.Ok();
        });

        app.MapPost("/commonapi/device/connect/poll", (ConnectPoll poll) =>
            connects.TryGetValue(poll.RequestId ?? string.Empty, out var connect) && connect.PollSecret == poll.PollSecret
                ? Results.Json(connect.Session == null
                    ? new { status = "pending", session = (object?)null }
                    : new { status = "approved", session = (object?)connect.Session })
                : Results.Json(new { status = "expired", session = (object?)null }));

        return app;
    }

    public sealed record PairStart(string? AuthToken, string? MachineName, string? HostKeyBlob);

    public sealed record ConnectStart(string? DeviceName, string? AccessKey);

    public sealed record ConnectPoll(string? RequestId, string? PollSecret);

    public sealed record PairPoll(string? AuthToken, string? DeviceId);

    private sealed class Connect(string id, string pollSecret, Device device)
    {
        public string Id { get; } = id;
        public string PollSecret { get; } = pollSecret;
        public Device Device { get; } = device;
        public object? Session { get; set; }
    }

    private sealed class Device(string id, string token, string machineName, string code, string hostKeyBlob)
    {
        public string HostKeyBlob { get; } = hostKeyBlob;
        public string Id { get; } = id;
        public string Token { get; } = token;
        public string MachineName { get; } = machineName;
        public string Code { get; } = code;
        public string? TicketSecret { get; set; }
    }
}

// Stand-in for the tunnel service's web API that the console client calls: the PIN exchange
// (a 6-digit PIN the signed-in owner gets on the site, traded once for the auth token) and the
// device terminal pairing (pair/start, pair/poll, unpair) with the owner's approval on the site.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DeviceWebApi;

public static class WebApi
{
    private static readonly TimeSpan PinLifetime = TimeSpan.FromMinutes(5);

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var pins = new ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)>();
        var devices = new ConcurrentDictionary<string, Device>();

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
                RandomNumberGenerator.GetInt32(10000000, 100000000).ToString());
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

        return app;
    }

    public sealed record PairStart(string? AuthToken, string? MachineName);

    public sealed record PairPoll(string? AuthToken, string? DeviceId);

    private sealed class Device(string id, string token, string machineName, string code)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public string MachineName { get; } = machineName;
        public string Code { get; } = code;
        public string? TicketSecret { get; set; }
    }
}

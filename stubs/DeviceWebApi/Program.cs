// Stand-in for the tunnel service's web API (the site's /commonapi): start it with
// `dotnet run --project stubs/DeviceWebApi -- --urls http://127.0.0.1:5080` and point the client at it
// with JALVOLOR_WEB_URL=http://127.0.0.1:5080. It runs a control server stand-in beside it, which is
// also the terminal rendezvous node; a device that serves `jalvolor ssh` connects there
// (JALVOLOR_SOCKET_SERVER, printed below).
await using var control = new ControlServer.ControlServer(new ControlServer.ControlServerOptions());
control.Start();
Console.WriteLine($"control: tcp://127.0.0.1:{control.Port}");
DeviceWebApi.WebApi.Build(args, control).Run();

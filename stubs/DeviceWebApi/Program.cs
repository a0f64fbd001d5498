// Stand-in for the tunnel service's web API (the site's /commonapi): start it with
// `dotnet run --project stubs/DeviceWebApi -- --urls http://127.0.0.1:5080` and point the client at it
// with JALVOLOR_WEB_URL=http://127.0.0.1:5080.
DeviceWebApi.WebApi.Build(args).Run();

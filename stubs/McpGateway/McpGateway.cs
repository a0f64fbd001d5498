// Stand-in for the MCP gateway library (McpNet.Gateway): a hosted gateway on an HTTP prefix that
// answers MCP JSON-RPC (initialize, ping, tools/list) and keeps its registered tools in its data
// directory; its admin endpoint (POST admin/tools) needs the admin token.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace McpNet.Gateway.Auth
{
    public enum GatewayMode { Standalone, Hosted }
}

namespace McpNet.Gateway.Standalone
{
    using McpNet.Gateway.Auth;

    public sealed class McpGatewayBuilder
    {
        private GatewayMode mode = GatewayMode.Standalone;
        private string prefix = "http://127.0.0.1:8080/";
        private string dataDirectory = "mcp-data";
        private string? adminToken;

        public static McpGatewayBuilder Create() => new();
        public McpGatewayBuilder WithMode(GatewayMode value) { mode = value; return this; }
        public McpGatewayBuilder WithPrefix(string value) { prefix = value; return this; }
        public McpGatewayBuilder WithDataDirectory(string value) { dataDirectory = value; return this; }
        public McpGatewayBuilder WithAdminToken(string? value) { adminToken = value; return this; }
        public McpGateway Build() => new(mode, prefix, dataDirectory, adminToken);
    }

    public sealed class McpGateway(GatewayMode mode, string prefix, string dataDirectory, string? adminToken) : IDisposable
    {
        private readonly HttpListener listener = new();
        private string ToolsFile => Path.Combine(dataDirectory, "tools.json");

        public GatewayMode Mode => mode;

        public async Task StartAsync(CancellationToken token)
        {
            Directory.CreateDirectory(dataDirectory);
            // Requests through a tunnel carry the public host name, so a loopback prefix listens for any
            // host name; peers that are not on this machine are refused below.
            var uri = new Uri(prefix);
            listener.Prefixes.Add(IPAddress.TryParse(uri.Host, out var host) && IPAddress.IsLoopback(host) ? $"{uri.Scheme}://+:{uri.Port}{uri.AbsolutePath}" : prefix);
            listener.Start();
            using var registration = token.Register(() => listener.Close());
            while (!token.IsCancellationRequested)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (token.IsCancellationRequested || !listener.IsListening) { return; }
                try { await HandleAsync(context); }
                catch { context.Response.StatusCode = 500; }
                finally { context.Response.Close(); }
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            if (!IPAddress.IsLoopback(context.Request.RemoteEndPoint.Address)) { context.Response.StatusCode = 403; return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var path = context.Request.Url!.AbsolutePath.TrimEnd('/');
            if (path.EndsWith("/admin/tools"))
            {
                if (adminToken is null || context.Request.Headers["Authorization"] != "Bearer " + adminToken) { context.Response.StatusCode = 401; return; }
                var tools = Tools();
                tools.Add(JsonNode.Parse(body));
                await File.WriteAllTextAsync(ToolsFile, tools.ToJsonString());
                context.Response.StatusCode = 204;
                return;
            }
            var request = JsonNode.Parse(body)!;
            JsonNode? result = request["method"]?.GetValue<string>() switch
            {
                "initialize" => new JsonObject { ["protocolVersion"] = "2025-03-26", ["serverInfo"] = new JsonObject { ["name"] = "mcp-gateway", ["version"] = "1.0" }, ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() } },
                "ping" => new JsonObject(),
                "tools/list" => new JsonObject { ["tools"] = Tools() },
                _ => null,
            };
            var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = request["id"]?.DeepClone() };
            if (result is null) response["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found" };
            else response["result"] = result;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(response.ToJsonString()));
        }

        private JsonArray Tools() => File.Exists(ToolsFile) ? JsonNode.Parse(File.ReadAllText(ToolsFile))!.AsArray() : new JsonArray();

        public void Dispose()
        {
            try { listener.Close(); } catch { }
        }
    }
}

// Stand-in for the VPN service behind the client's server box. It listens on http://<host:port>/
// and answers GET /api/v1/client/config with a sing-box config for the one token it was started
// with; anything else gets the error status and a JSON {"detail": ...} that the client shows.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace VpnService;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: VpnService <host:port> <token>");
            Environment.Exit(2);
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{args[0]}/");
        listener.Start();
        Console.WriteLine($"VPN service on http://{args[0]}, token {args[1]}");
        while (true)
        {
            var context = listener.GetContext();
            var (status, body) = Answer(context.Request, args[1]);
            var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private static (int Status, object Body) Answer(HttpListenerRequest request, string acceptedToken)
    {
        if (request.HttpMethod != "GET" || request.Url.AbsolutePath != "/api/v1/client/config")
            return (404, new { detail = $"Нет такого пути: {request.HttpMethod} {request.Url.AbsolutePath}" });
        if (request.Headers["Authorization"] != "Bearer " + acceptedToken)
            return (401, new { detail = "Токен не принят сервисом" });

        using var md5 = MD5.Create();
        var uuid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(acceptedToken)));
        return (200, new Dictionary<string, object>
        {
            ["log"] = new { level = "info" },
            ["inbounds"] = new object[]
            {
                new { type = "tun", tag = "tun-in", interface_name = "Solteza", address = new[] { "172.19.0.1/30" }, auto_route = true },
            },
            ["outbounds"] = new object[]
            {
                new { type = "vless", tag = "proxy", server = request.Url.Host, server_port = 443, uuid = uuid.ToString() },
            },
            ["experimental"] = new { cache_file = new { enabled = true } },
            ["meta"] = new { device_id = request.Headers["X-Device-Id"], platform = request.Headers["X-Platform"] },
        });
    }
}

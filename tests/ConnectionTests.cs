using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PulseVPN.Tests;

// Runs against both stand-ins: the VPN service on 127.0.0.2 and sing-box at bin/ beside the program.
public class ConnectionTests : Ui, IClassFixture<ConnectionTests.StandIns>
{
    private const string Token = "pv1.accepted";
    private const string Tunnel = "/sys/class/net/Solteza";
    private readonly string _server;

    public ConnectionTests(StandIns standIns) => _server = standIns.Server;

    public sealed class StandIns
    {
        public readonly string Server;

        public StandIns()
        {
            var probe = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
            probe.Start();
            var address = "127.0.0.2:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new Thread(() => VpnService.Program.Main([address, Token])) { IsBackground = true }.Start();
            Server = "http://" + address;

            Directory.CreateDirectory(Path.Combine(Root, "bin"));
            File.Copy(Path.Combine(Root, "sing-box.exe"), Path.Combine(Root, "bin", "sing-box.exe"), true);
        }
    }

    private static bool TunnelUp() =>
        File.Exists(Tunnel + "/operstate") && File.ReadAllText(Tunnel + "/operstate").Trim() == "up";

    private MainForm Connect()
    {
        File.WriteAllText(Path.Combine(Root, "server.url"), _server);
        var form = Window(Open());
        Type(Box(form, 1), Token);
        Press(form, "Подключить");
        WaitForStatus(form, "● Подключено");
        return form;
    }

    [Fact]
    public void Connects()
    {
        Connect();

        Assert.True(TunnelUp());
        Assert.Equal(Token, File.ReadAllText(Path.Combine(Root, "pulsevpn.token")));
        Assert.True(File.Exists(Path.Combine(Root, "device.id")));
        var config = File.ReadAllText(Path.Combine(Root, "config.json"));
        Assert.Contains("\"tun-in\"", config);
        Assert.DoesNotContain("\"meta\"", config);
        Assert.DoesNotContain("\"experimental\"", config);
        Assert.Contains("inbound/tun[tun-in]: started at Solteza", File.ReadAllText(Path.Combine(Root, "sing-box.log")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RefusedTokenShowsServiceDetail(bool byLink)
    {
        File.WriteAllText(Path.Combine(Root, "server.url"), _server);
        var form = Window(Open(byLink ? "pulsevpn://connect?token=pv1.refused" : null));
        if (!byLink)
        {
            Type(Box(form, 1), "pv1.refused");
            Press(form, "Подключить");
        }

        Assert.Equal("Токен не принят сервисом", Answer("OK"));
        WaitForStatus(form, "● Отключено");
        Assert.True(Do(() => Box(form, 1).Enabled));
    }

    [Fact]
    public void Disconnects()
    {
        var form = Connect();

        Press(form, "Отключить");

        WaitForStatus(form, "● Отключено");
        WaitFor(() => !Directory.Exists(Tunnel), "the tunnel to go", 5);
    }

    [Fact]
    public void LinkConnectsOnceShown()
    {
        var open = Open($"pulsevpn://connect?server={Uri.EscapeDataString(_server)}&token={Token}");

        Assert.Contains(_server, Answer("Yes"));
        var form = Window(open);
        WaitForStatus(form, "● Подключено");
        Assert.Equal(_server, Text(Box(form, 0)));
        Assert.Equal(Token, Text(Box(form, 1)));
        Assert.True(TunnelUp());
    }

    [Fact]
    public void FollowsSingBox()
    {
        var form = Connect();
        Process.Start("pkill", "-f bin/sing-box.exe")!.WaitForExit();
        WaitForStatus(form, "● Отключено");

        Press(form, "Подключить");
        WaitForStatus(form, "● Подключено");
        Do(() => form.Close());
        WaitFor(() => !Directory.Exists(Tunnel), "the tunnel to go", 5);
    }
}

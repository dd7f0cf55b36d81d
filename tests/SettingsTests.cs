using Microsoft.Win32;
using Xunit;

namespace PulseVPN.Tests;

public class SettingsTests : Ui
{
    private const string DefaultServer = "https://vpn-service.example";

    [Fact]
    public void OpensWithSavedSettings()
    {
        File.WriteAllText(Path.Combine(Root, "server.url"), "https://vpn.test\n");
        File.WriteAllText(Path.Combine(Root, "pulsevpn.token"), "pv1.saved\n");

        var form = Window(Open());

        Assert.Equal("https://vpn.test", Text(Box(form, 0)));
        Assert.Equal("pv1.saved", Text(Box(form, 1)));
        Assert.Equal("● Отключено", Status(form));
    }

    [Fact]
    public void LocalServerAndForeignTokenAreNotLoaded()
    {
        File.WriteAllText(Path.Combine(Root, "server.url"), "http://localhost:8000");
        File.WriteAllText(Path.Combine(Root, "pulsevpn.token"), "10 ₽");

        var form = Window(Open());

        Assert.Equal(DefaultServer, Text(Box(form, 0)));
        Assert.Equal("", Text(Box(form, 1)));
    }

    [Fact]
    public void RegistersLinkScheme()
    {
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\pulsevpn", false);

        Window(Open());

        using var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\pulsevpn\shell\open\command");
        Assert.Equal($"\"{Application.ExecutablePath}\" \"%1\"", command?.GetValue(""));
    }

    [Fact]
    public void SavesSettings()
    {
        var form = Window(Open());
        Type(Box(form, 0), "  https://vpn.test/ ");
        Type(Box(form, 1), " pv1.typed ");

        Press(form, "Сохранить настройки");

        Assert.Equal("Настройки сохранены", Status(form));
        Assert.Equal("https://vpn.test", File.ReadAllText(Path.Combine(Root, "server.url")));
        Assert.Equal("pv1.typed", File.ReadAllText(Path.Combine(Root, "pulsevpn.token")));

        Type(Box(form, 0), "http://127.0.0.1:8080");
        Press(form, "Сохранить настройки");
        Assert.Equal(DefaultServer, Text(Box(form, 0)));
        Assert.Equal(DefaultServer, File.ReadAllText(Path.Combine(Root, "server.url")));
    }

    [Fact]
    public void LinkToTheSameServerAsksNothing()
    {
        File.WriteAllText(Path.Combine(Root, "server.url"), "https://vpn.test");

        // Not shown, so it does not connect.
        var form = Do(() => new MainForm("pulsevpn://connect?server=https%3A%2F%2Fvpn.test%2F&token=pv1.linked"));

        Assert.Equal("https://vpn.test", Text(Box(form, 0)));
        Assert.Equal("pv1.linked", Text(Box(form, 1)));
        Do(() => form.Dispose());
    }

    [Fact]
    public void ConnectRefusesBadInputWithItsOwnMessage()
    {
        var form = Window(Open());
        Type(Box(form, 1), "10 ₽");
        Press(form, "Подключить");
        Assert.StartsWith("Неверный токен.", Answer("OK"));
        WaitForStatus(form, "● Отключено");

        Type(Box(form, 0), "http://localhost:8000");
        Type(Box(form, 1), "pv1.x");
        Press(form, "Подключить");
        Assert.StartsWith("Указан локальный адрес", Answer("No"));
        WaitForStatus(form, "● Отключено");
        Assert.Equal("http://localhost:8000", Text(Box(form, 0)));
        Assert.True(Do(() => Box(form, 0).Enabled));
    }
}

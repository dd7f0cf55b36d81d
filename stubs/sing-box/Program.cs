// Stand-in for sing-box, the VPN core that the client starts as bin/sing-box.exe: `run -c <file>`
// reads the config the client wrote, brings up the tun inbound's interface on /dev/net/tun for as
// long as this process lives, prints the ready line and routes nothing. Like the real one it needs
// administrator rights (root).
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace SingBoxStub;

internal static class Program
{
    private const int O_RDWR = 2, AF_INET = 2, SOCK_DGRAM = 2;
    private const short IFF_UP = 0x1, IFF_TUN = 0x1, IFF_NO_PI = 0x1000;
    private const uint TUNSETIFF = 0x400454ca, TUNSETCARRIER = 0x400454e2, SIOCGIFFLAGS = 0x8913, SIOCSIFFLAGS = 0x8914;

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int socket(int domain, int type, int protocol);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, uint request, byte[] ifreq);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, uint request, ref int value);

    private static int Main(string[] args)
    {
        string tag, name;
        try
        {
            if (args.Length < 3 || args[0] != "run" || args[1] != "-c")
                throw new ArgumentException("usage: sing-box run -c <config>");
            var config = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[2]));
            var tun = ((object[])config["inbounds"]).Cast<Dictionary<string, object>>()
                .FirstOrDefault(i => Equals(i["type"], "tun")) ?? throw new InvalidDataException("no tun inbound");
            tag = (string)tun["tag"];
            name = (string)tun["interface_name"];
        }
        catch (Exception ex)
        {
            Console.WriteLine("FATAL[0000] decode config: " + ex.Message);
            return 1;
        }

        var error = BringUp(name);
        if (error != 0)
        {
            Console.WriteLine($"FATAL[0000] start inbound/tun[{tag}]: cannot create interface {name}: errno {error}");
            return 1;
        }
        Console.WriteLine($"INFO[0000] inbound/tun[{tag}]: started at {name}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    // Returns 0 or the errno of the step that failed. The interface is not persistent: the kernel
    // removes it when this process ends, even when it is killed.
    private static int BringUp(string name)
    {
        var ifreq = new byte[40];
        Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, 15), ifreq, 0);
        BitConverter.GetBytes((short)(IFF_TUN | IFF_NO_PI)).CopyTo(ifreq, 16);
        var tun = open("/dev/net/tun", O_RDWR);
        if (tun < 0 || ioctl(tun, TUNSETIFF, ifreq) < 0)
            return Marshal.GetLastWin32Error();

        var sock = socket(AF_INET, SOCK_DGRAM, 0);
        if (sock < 0 || ioctl(sock, SIOCGIFFLAGS, ifreq) < 0)
            return Marshal.GetLastWin32Error();
        BitConverter.GetBytes((short)(BitConverter.ToInt16(ifreq, 16) | IFF_UP)).CopyTo(ifreq, 16);
        if (ioctl(sock, SIOCSIFFLAGS, ifreq) < 0)
            return Marshal.GetLastWin32Error();

        // A TUN left as it is reports operstate "unknown"; dropping and raising its carrier makes it "up".
        int off = 0, on = 1;
        if (ioctl(tun, TUNSETCARRIER, ref off) < 0 || ioctl(tun, TUNSETCARRIER, ref on) < 0)
            return Marshal.GetLastWin32Error();
        return 0;
    }
}

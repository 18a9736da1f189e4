/*
 * Stand-in for the VPN core programs (OpenVPN, OpenConnect and Xray) and the TAP driver installer
 * (tapinstall), which these machines lack. The build copies it to Assest\OpenVpn\openvpn.exe,
 * Assest\OpenConnect\openconnect.exe, Assest\v2ray\xray.exe and
 * Assest\Drivers\64x\tapinstall.exe and Assest\Drivers\86x\tapinstall.exe, and it acts by its own
 * file name. tapinstall, with `install <inf> tap0901`, records the adapter as the file
 * tap0901.installed in the temporary folder and exits; openvpn, while that file is missing, says
 * that there is no TAP adapter and exits. Otherwise each core prints what it prints once its
 * tunnel or proxy is up (openconnect first asks for the user name and the password on stderr and
 * reads them from stdin), then waits until it is killed. No tunnel, driver or adapter is made.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace VelvaRix.VpnCore;

public static class Program
{
    private static readonly string TapAdapter = Path.Combine(Path.GetTempPath(), "tap0901.installed");

    public static int Main(string[] args)
    {
        switch (Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant())
        {
            case "tapinstall":
                if (args.Length != 3 || args[0] != "install") return 1;
                File.WriteAllText(TapAdapter, args[1]);
                Console.WriteLine("Device node created. Drivers installed successfully.");
                return 0;
            case "openvpn":
                if (!File.Exists(TapAdapter))
                {
                    Console.WriteLine($"{DateTime.Now:ddd MMM dd HH:mm:ss yyyy} There are no TAP-Windows adapters on this system.");
                    return 1;
                }
                Console.WriteLine($"{DateTime.Now:ddd MMM dd HH:mm:ss yyyy} Initialization Sequence Completed");
                break;
            case "openconnect":
                Console.Error.WriteLine("Please enter your username:");
                Console.ReadLine();
                Console.Error.WriteLine("Please enter your password:");
                Console.ReadLine();
                Console.WriteLine("Configured as the stand-in's address, with SSL connected");
                break;
            case "xray":
                Console.WriteLine("[Warning] core: Xray started");
                break;
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}

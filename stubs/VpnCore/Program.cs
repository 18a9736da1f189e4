/*
 * Stand-in for the VPN core programs (OpenVPN, OpenConnect and Xray), which these machines lack.
 * The build copies it to Assest\OpenVpn\openvpn.exe, Assest\OpenConnect\openconnect.exe and
 * Assest\v2ray\xray.exe, and it acts by its own file name: it prints what that core prints once
 * its tunnel or proxy is up (openconnect first asks for the user name and the password on stderr
 * and reads them from stdin), then waits until it is killed. No tunnel is made.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace VelvaRix.VpnCore;

public static class Program
{
    public static void Main(string[] args)
    {
        switch (Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant())
        {
            case "openvpn":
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
    }
}

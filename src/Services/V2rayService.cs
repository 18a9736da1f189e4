/*
 * Launches a local proxy core from a caller-supplied JSON configuration and points the system
 * proxy at it. Connect stops any leftover core processes, picks a free port, writes the
 * configuration to disk, rewrites its first inbound port to that port and sets the proxy to the
 * loopback address with that port. It then starts the executable with redirected output. The first
 * non-blank output line sets IsConnect, and both output streams are logged. _port is shared with
 * MeasurePingThroughProxy, which therefore depends on Connect having run first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using VelvaRix.App.Helpers;

namespace VelvaRix.App.Services;

public class V2rayService : BaseVpnService
{
    private string _configPath;
    private int _port;

    [DllImport("wininet.dll")]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer,
        int dwBufferLength);

    public override async Task<bool> Connect(string configFile, string userName, string password, string serverName,
        string protocol)
    {
        IsConnecting = true;
        ServerValue = serverName;
        ProtocolValue = protocol;
        // first is captured by the output handler, which runs on a thread other than the caller's,
        // so only the first non-blank line sets IsConnect.
        var first = true;
        Process p = null;
        try
        {
            // Kills every process with this name, including ones this service did not start.
            foreach (var process in Process.GetProcessesByName("xray")) process.Kill();
            _port = Tools.FindOpenPort();
            var command = Path.Combine(Tools.AppDirectory, "Assest", "v2ray", "xray.exe");
            _configPath = Path.Combine(Tools.AppDirectory, "Assest", "v2ray", "config.json");
            // The file must be written before ReplacePort, which reads it back from the same path.
            File.WriteAllText(_configPath, configFile);
            ReplacePort(_port, _configPath);
            // The proxy is set before the core starts, so for a moment it points at a port nothing
            // is listening on yet.
            Tools.SetProxy("127.0.0.1:", _port);
            Proxy = true;

            // The config path is quoted so spaces in AppDirectory survive. Redirecting the streams
            // requires UseShellExecute to be false.
            p = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = "run \"" + _configPath + "\"",
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            p.OutputDataReceived += (sender, eventArgs) =>
            {
                if (!string.IsNullOrWhiteSpace(eventArgs.Data))
                {
                    if (first)
                    {
                        IsConnect = true;
                        first = false;
                    }

                    Tools.Log("\n" + eventArgs.Data + (sender?.ToString()));
                    Console.WriteLine("\n" + eventArgs.Data + (sender?.ToString()));
                }
            };

            p.ErrorDataReceived += (sender, eventArgs) =>
            {
                if (!string.IsNullOrWhiteSpace(eventArgs.Data)) Tools.Log("\nProcess Error : " + eventArgs.Data + (sender?.ToString()));
            };

            Tools.Log("\nV2RAY START");
            Tools.Log("\nExecutable: " + p.StartInfo.FileName);
            Tools.Log("\nArguments: " + p.StartInfo.Arguments);

            p.Start();
            // BeginOutputReadLine and BeginErrorReadLine only work after Start; without them the
            // handlers above never fire.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            ProcessId = p.Id;

           
            // Both calls pass a null handle and no buffer, and they run only after the proxy
            // setting above has been changed.
            InternetSetOption(IntPtr.Zero, 0x27, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, 0x25, IntPtr.Zero, 0);
            // Connect always waits a fixed 10 seconds before returning, whatever the core has
            // printed.
            await Task.Delay(10000);
        }
        catch (Exception ex)
        {
            Tools.Log("Exception Error: " + ex.Message);
            // A core that never started leaves nothing to connect through: what was begun is
            // ended, the proxy included, and no connection is reported.
            if (ProcessId == 0)
            {
                Disconnect();
                return false;
            }
        }

        IsConnect = true;
        return true;
    }

    /// <summary>
    /// Parses the whole file and sets the port of only the first element of "inbounds", if that
    /// array exists and is non-empty. The file is always rewritten, reformatted by
    /// JObject.ToString. For example, port 10808 sets inbounds[0].port to 10808 and leaves later
    /// inbounds untouched.
    /// </summary>
    private static void ReplacePort(int port, string configPath)
    {
        var str = File.ReadAllText(configPath);
        var jsonObject = JObject.Parse(str);
        if (jsonObject["inbounds"] != null && jsonObject["inbounds"].HasValues)
            jsonObject["inbounds"][0]["port"] = port;
        File.WriteAllText(configPath, jsonObject.ToString());
    }


    /// <summary>
    /// Sends two requests through the HTTP proxy on _port, each with a 1000 ms timeout, and times
    /// each one with a stopwatch. It returns the smallest positive time, so 320 and 180 give 180.
    /// Any exception in either attempt returns -1 and discards the other sample.
    /// </summary>
    private async Task<int> MeasurePingThroughProxy()
    {
        var proxy = new WebProxy($"http://127.0.0.1:{_port}");
        var testUrl = "https://www.google.com/generate_204";

        try
        {
            var responseTimes = new int[2];
            for (var i = 0; i < 2; i++)
            {
                var stopwatch = Stopwatch.StartNew();
                // GetResponse blocks, so it runs inside Task.Run to keep the calling thread free
                // while waiting.
                await Task.Run(() =>
                {
                    var request = (HttpWebRequest)WebRequest.Create(testUrl);
                    request.Proxy = proxy;
                    request.Timeout = 1000;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                    }
                });
                stopwatch.Stop();
                responseTimes[i] = (int)stopwatch.Elapsed.TotalMilliseconds;
                await Task.Delay(10);
            }

            // FirstOrDefault yields 0 when no time is positive.
            return responseTimes.Where(x => x > 0).OrderBy(x => x).FirstOrDefault();
        }
        catch (Exception ex)
        {
            Tools.Log("\nError Meassure Ping: " + ex.Message);
            return -1;
        }
    }
    private int _delay = -1;
}

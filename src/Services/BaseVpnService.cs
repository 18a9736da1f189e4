/*
 * Shared state and teardown for the VPN protocol services. Subclasses implement Connect and set
 * IsConnect and IsConnecting, whose setters raise ConnectionStateChanged and, when IsConnect
 * becomes true, report the protocol and server to the API. Disconnect clears both flags and then
 * runs Close. Close kills the tracked core and proxy processes, resets the system proxy, and runs
 * the cleanup that ProtocolValue selects: a RAS hang-up, removal of a stored credential, or an IP
 * renew. WaitForConnectOrExit lets process-based subclasses block until the connection comes up or
 * the process exits.
 */
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace VelvaRix.App.Services
{
    public abstract class BaseVpnService
    {
        public abstract Task<bool> Connect(string configFile, string userName, string password, string serverName, string protocol);

        /// <summary>
        /// Each service instance has its own ApiService, which is used only for the used-protocol
        /// report.
        /// </summary>
        private readonly ApiService _service = new ApiService();


        /// <summary>
        /// With a null handle, InternetSetOption applies to the whole WinINet session;
        /// RefreshInternetSettings relies on that.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern Boolean GenerateConsoleCtrlEvent(ConsoleCtrlEvent sigevent, Int32 dwProcessGroupId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AttachConsole(uint dwProcessId);
        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        static extern bool FreeConsole();
        [DllImport("kernel32.dll")]
        static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate handler, bool add);


        private enum ConsoleCtrlEvent { CTRL_C = 0, CTRL_BREAK = 1 }
        private delegate bool ConsoleCtrlDelegate(ConsoleCtrlEvent sig);
        /// <summary>
        /// Process ids are set by subclasses after they start their processes; Close() kills the
        /// process behind any positive id and resets the id to 0.
        /// </summary>
        public int ProcessId { get; set; }
        public int ProxyId { get; set; }

        /// <summary>
        /// Close() chooses its cleanup by an exact comparison of this string against "pptp",
        /// "l2tp", "ikev2", "stunnel" or "openvpn".
        /// </summary>
        public string ProtocolValue { get; set; } = "openvpn";

        public string ServerValue { get; set; } = "0";

        /// <summary>
        /// The target passed to cmdkey /delete when a stunnel session is closed.
        /// </summary>
        public string serverAddress { get; set; } = "0";

        /// <summary>
        /// When true, Close() resets the system proxy and clears this flag.
        /// </summary>
        public bool Proxy { get; set; } = false;

        /// <summary>
        /// Set by PptpL2tpService after dialing, so DisconnectRasVpn can cancel the dial or hang up
        /// and then remove the AdapterName phone-book entry.
        /// </summary>
        public DotRas.RasDialer Dialer { get; set; }
        public DotRas.RasHandle Handle { get; set; }
        public string AdapterName { get; set; }

        private bool isConnect = false;
        public bool IsConnect
        {
            get => isConnect;
            // Every assignment raises the event, even when the value does not change.
            set
            {
                isConnect = value;
                ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs() { IsConnect = isConnect });
                if (isConnect)
                {
                    var param = new Dictionary<string, string>() { { "protocol", this.ProtocolValue.Trim() }, { "server", this.ServerValue.Trim() } };
                    // The request is not awaited, so the setter returns at once and the result or
                    // failure of the report is ignored.
                    _service.GetAsync<UsedProtocol>("USEDPROTOCOL", param);
                }
            }
        }
        public class UsedProtocol
        {
            /// <summary>
            /// The shape the USEDPROTOCOL response is deserialized into.
            /// </summary>
            public List<UsedProtocol> List { get; set; }
        }

        private bool isConnecting = false;
        public bool IsConnecting
        {
            get => isConnecting;
            set
            {
                isConnecting = value;
                this.ConnectionStateChanged?.Invoke(this, new ConnectionStateChangedEventArgs() { IsConnecting = isConnecting });
            }
        }

        public void Disconnect()
        {
            // The flags are cleared before teardown so listeners see the disconnected state even
            // if Close() fails partway through.
            IsConnect = false;
            IsConnecting = false;
            Close();
        }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        /// <summary>
        /// Waits until the core reports the connection, or ends and all its output is read.
        /// </summary>
        protected Task WaitForConnectOrExit(Process core)
        {
            // Polls every 500 ms on a thread-pool thread, because IsConnect is set from output
            // handlers running on other threads.
            return Task.Run(() =>
            {
                while (!IsConnect && !core.WaitForExit(500)) { }
                // The untimed WaitForExit also waits for redirected asynchronous output to reach
                // end of stream, so handlers reading the final lines have run before the caller
                // checks IsConnect.
                if (!IsConnect) core.WaitForExit();
            });
        }

        void Close()
        {
            try
            {
                Tools.Log($"Closing connection. ProcessId: {ProcessId}");
                Console.WriteLine($"Closing connection. ProcessId: {ProcessId}");

                if (ProcessId > 0)
                {
                    try
                    {
                        var process = Process.GetProcessById(ProcessId);
                        if (process != null && !process.HasExited)
                        {
                            Tools.Log("Killing VPN process...");
                            Console.WriteLine("Killing VPN process...");
                            process.Kill();
                            // Waits up to 5 seconds for the killed process to end before moving
                            // on.
                            process.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        Tools.Log("Error during process termination: " + ex.Message);
                        Console.WriteLine("Error during process termination: " + ex.Message);
                    }
                    // The id is reset even when the lookup or kill throws, for example when the
                    // process has already exited and GetProcessById fails.
                    ProcessId = 0;
                }
                if (ProxyId > 0)
                {
                    try
                    {
                        var process = Process.GetProcessById(ProxyId);
                        if (process != null && !process.HasExited)
                        {
                            Tools.Log("Killing VPN process...");
                            Console.WriteLine("Killing VPN process...");
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        Tools.Log("Error during process termination: " + ex.Message);
                        Console.WriteLine("Error during process termination: " + ex.Message);
                    }
                    ProxyId = 0;
                }

                if (Proxy)
                {
                    Tools.Log("Resetting proxy settings.");
                    Console.WriteLine("Resetting proxy settings.");
                    VelvaRix.App.Helpers.Tools.SetProxy("127.0.0.1:", 0, 0);
                    Proxy = false;
                }

                // Only the protocols listed here get their matching cleanup; any other
                // ProtocolValue skips straight to the settings refresh.
                if (ProtocolValue == "pptp" || ProtocolValue == "l2tp" || ProtocolValue == "ikev2")
                {
                    Tools.Log("Disconnecting RAS VPN...");
                    Console.WriteLine("Disconnecting RAS VPN...");
                    DisconnectRasVpn();
                }
                if (ProtocolValue == "stunnel")
                {
                    Tools.Log("Disconnecting Stunnel...");
                    Console.WriteLine("Disconnecting Stunnel...");
                    DisconnectStunnel(serverAddress);
                }



                if (ProtocolValue == "openvpn")
                {
                    Tools.RunCommand("ipconfig", "/renew");
                }

                // Runs on every Close so applications using WinINet re-read their proxy settings
                // after the proxy reset above.
                RefreshInternetSettings();

                Tools.Log("VPN disconnected successfully.");
                Console.WriteLine("VPN disconnected successfully.");
            }
            catch (Exception ex)
            {
                Tools.Log("Error in Close(): " + ex.Message);
                Console.WriteLine("Error in Close(): " + ex.Message);
            }
        }
        private void DisconnectStunnel(string target)
        {
            // Double quotes are stripped from the target so it cannot close the quoted argument
            // early, and a null target becomes an empty name. Reading stdout to the end waits for
            // cmdkey to finish before the IP renew starts.
            using (var process = Process.Start(new ProcessStartInfo("cmdkey.exe")
            {
                Arguments = "/delete:\"" + (target ?? string.Empty).Replace("\"", string.Empty) + "\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
            }))   // Delete
                process.StandardOutput.ReadToEnd();
            Tools.RunCommand("ipconfig", "/renew");
        }

        private void DisconnectRasVpn()
        {
            try
            {
                // A dial still in progress is cancelled; otherwise the established connection is
                // looked up by its handle and hung up. In both cases the entry is then removed
                // from the all-users phone book.
                if (this.Dialer?.IsBusy ?? false)
                {
                    Tools.Log("Canceling async dial...");
                    this.Dialer.DialAsyncCancel();
                }
                else if (this.Handle != null)
                {
                    var rasConnection = DotRas.RasConnection.GetActiveConnectionByHandle(this.Handle);
                    if (rasConnection != null)
                    {
                        Tools.Log("Hanging up RAS connection...");
                        rasConnection.HangUp();
                    }
                    else
                    {
                        Tools.Log("No active RAS connection found.");
                    }
                }

                using (var book = new DotRas.RasPhoneBook())
                {

                    book.Open(DotRas.RasPhoneBook.GetPhoneBookPath(DotRas.RasPhoneBookType.AllUsers));

                    if (book.Entries.Contains(AdapterName))
                    {
                        Tools.Log("Removing VPN entry from phone book...");
                        book.Entries.Remove(AdapterName);
                    }
                }
            }
            catch (Exception ex)
            {
                Tools.Log($"Exception in DisconnectRasVpn(): {ex}");
            }
        }

        protected void RefreshInternetSettings()
        {
            // WinINet option codes: SETTINGS_CHANGED marks the settings as changed, and REFRESH
            // makes WinINet reload them.
            const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
            const int INTERNET_OPTION_REFRESH = 37;
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            Console.WriteLine();
        }

    }
}

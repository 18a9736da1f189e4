/*
 * Starts the bundled openvpn.exe as a hidden child process and judges the connection state from
 * its console output. Connect writes the credentials and the given profile text to files under the
 * app directory, then launches the process pointing at both. Output and error lines are read
 * asynchronously through event handlers, which set IsConnect as marker strings appear. Connect
 * then awaits WaitForConnectOrExit and returns IsConnect as it stands at that moment. The handlers
 * keep reacting to output for as long as the process writes it.
 */
using VelvaRix.App.Helpers;
using VelvaRix.App.Services;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace VelvaRix.App.Service
{
    public class OpenVpnService : BaseVpnService
    {
        public override async Task<bool> Connect(string configFile, string userName, string password, string serverName
            , string protocol)
        {


            // Connection state is cleared first, so a result left over from an earlier attempt is
            // not returned if this one fails early.
            IsConnect = false;

            IsConnecting = true;

            this.ServerValue = serverName;

            this.ProtocolValue = protocol;

            this.ProtocolValue = "openvpn";

            var AuthFileValue = System.IO.Path.Combine(Tools.AppDirectory, "Assest\\OpenVpn\\auth.txt");

            try
            {


                var OpenVpnFileValue = System.IO.Path.Combine(Tools.AppDirectory, @"Assest\OpenVpn\profile.ovpn");



                // OpenVPN's --auth-user-pass file takes the username on the first line and the
                // password on the second.
                System.IO.File.WriteAllText(AuthFileValue, userName + "\n" + password);

                System.IO.File.WriteAllText(OpenVpnFileValue, configFile);



                string command = System.IO.Path.Combine(Tools.AppDirectory, @"Assest\OpenVpn\openvpn.exe");

                // Output can only be redirected when UseShellExecute is false, and that
                // redirection is what lets the OutputDataReceived and ErrorDataReceived handlers
                // below receive lines; CreateNoWindow keeps the console hidden.
                Process openVpnProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = command,
                        Arguments = $"--connect-retry-max 10 --config \"{OpenVpnFileValue}\" --auth-user-pass \"{AuthFileValue}\"",
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                Tools.Log("OPENVPN START");
                Tools.Log("Executable: " + openVpnProcess.StartInfo.FileName);
                Tools.Log("Arguments: " + openVpnProcess.StartInfo.Arguments);


                openVpnProcess.OutputDataReceived += (sender, eventArgs) =>
                {
                    if (!string.IsNullOrEmpty(eventArgs.Data))
                    {
                        Tools.Log("\n" + eventArgs.Data);

                        Console.WriteLine("\n" + eventArgs.Data);

                        // Any one of these substrings in an output line counts as the tunnel being
                        // up; later matches just set the flag again.
                        if (eventArgs.Data.Contains("PUSH: Received control message") || eventArgs.Data.Contains("TEST ROUTES")
                        || (eventArgs.Data.Contains("Sequence")))
                        {
                            Tools.Log("CONNECTED");

                            IsConnect = true;
                        };


                        // An authentication failure clears IsConnect even if a connected marker
                        // was already seen, and the user is told through a message box.
                        if (eventArgs.Data.Contains("auth-failure") || eventArgs.Data.Contains("AUTH_FAILED"))
                        {
                            IsConnect = false;

                            Tools.Log("ERROR: Authentication failed");

                            Tools.MessageBox("خطا در احراز هویت!");
                        };
                        // When OpenVPN reports no usable TAP adapter, the connection is marked
                        // failed and driver installation is started.
                        if (eventArgs.Data.Contains("There are no TAP-Windows") || 
                            eventArgs.Data.Contains("All tap-windows6 adapters"))
                        {
                            IsConnect = false;
                            Tools.Log("OPENVPN ERROR: TAP IS NOT INSTALLED");
                            Tools.InstallTapDriver(true);
                        };
                    }
                };
                openVpnProcess.ErrorDataReceived += (sender, args) =>
                {
                    // Error lines are logged on the WPF dispatcher thread, because these handlers
                    // run on a background thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!string.IsNullOrWhiteSpace(args.Data))
                        {
                            Tools.Log("OPENVPN ERROR: " + args.Data);
                        }
                    });
                };
                openVpnProcess.Start();

                // Asynchronous reading can only begin after Start; calling these earlier throws.
                openVpnProcess.BeginOutputReadLine();

                openVpnProcess.BeginErrorReadLine();

                // The process id is kept on the base class; the catch below resets it to 0 if
                // launching or waiting fails.
                ProcessId = openVpnProcess.Id;

                await WaitForConnectOrExit(openVpnProcess);


            }
            catch (Exception ex)
            {
                ProcessId = 0;

                Tools.Log("OPENVPN EXCEPTION: " + ex.Message);

                IsConnect = false;
            }

            // OpenVPN has read the credentials by now, or never will: they don't stay on disk.
            if (System.IO.File.Exists(AuthFileValue)) System.IO.File.Delete(AuthFileValue);

            // The result is whatever the output handlers or the catch block last wrote to
            // IsConnect.
            return IsConnect;
        }
    }
}

/*
 * Runs the bundled openconnect executable with the given argument string and drives its
 * interactive login. Output lines are checked for the "Configured as" marker, which sets
 * IsConnect, and for a certificate-verify failure, which is answered "no". Error-stream lines are
 * handled on the UI thread: username and password prompts are answered through standard input, and
 * login failures clear the state flags. Connect records the process id for Close and then waits in
 * WaitForConnectOrExit.
 */
using VelvaRix.App.Helpers;
using VelvaRix.App.Services;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;

namespace VelvaRix.App.Services
{
    public class OpenConnectService : BaseVpnService
    {
        public override async Task<bool> Connect(string configFile, string userName, string password, string serverName
            , string protocol)
        {

            IsConnect = false;

            IsConnecting = true;


            this.ServerValue = serverName;

            this.ProtocolValue = protocol;

            try
            {
                var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // The executable path is quoted so a base directory containing spaces stays one
                // file name, and configFile is passed unchanged as the whole argument string.
                // Standard input is redirected because the credentials and the certificate answer
                // are typed into the running process.
                var OpenConnectProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "\"" + baseDirectory + "/Assest/OpenConnect/openconnect.exe" + "\"",
                        Arguments = configFile,
                        RedirectStandardError = true,                        
                        RedirectStandardOutput = true,
                        RedirectStandardInput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true              
                    }
                };

                OpenConnectProcess.OutputDataReceived += (sender, args) =>

                {
                    if (string.IsNullOrEmpty(args.Data))
                    {
                        return;
                    }
                    Tools.Log("\nCisco : " + args.Data);

                    Console.WriteLine("cisco : " + args.Data);

                    // This marker is the only signal in this class that sets IsConnect to true.
                    if (args.Data.Contains("Configured as"))
                    {
                        IsConnect = true;
                    }
                    // A server certificate that can't be verified is refused: the accept prompt that
                    // follows gets one "no".
                    if ((args.Data.Contains("Server certificate verify failed")))
                    {
                        OpenConnectProcess.StandardInput.WriteLine("no");
                    }
                };

                OpenConnectProcess.ErrorDataReceived += (sender, args) =>
                {
                    // This log line runs before the null check, so the null that marks end of
                    // stream is logged as an empty error line.
                    Tools.Log("\nCisco ERROR : " + args.Data);

                    if (string.IsNullOrEmpty(args.Data))
                    {
                        return;
                    }
                    Console.WriteLine("Cisco ERROR : " + args.Data);

                    // Use Application.Current.Dispatcher to safely interact with UI components
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // A failed password only clears IsConnect and leaves IsConnecting set,
                        // unlike the two rejection cases below.
                        if (args.Data.Contains("Password:Login failed"))
                        {
                            IsConnect = false;
                        }
                        else if (args.Data.Contains("Cookie was rejected by server"))
                        {
                            IsConnect = false;
                            IsConnecting = false;                            
                        }
                        else if (args.Data.Contains("Failed to complete authentication"))
                        {
                            IsConnect = false;
                            IsConnecting = false;
                        }
                        else if (args.Data.Contains("Please enter your password"))
                        {
                            // openconnect prompts for credentials on stderr, so the answers are
                            // written from here. The username check is a separate if, so it is
                            // tested even when a branch of the chain above has already matched.
                            OpenConnectProcess.StandardInput.WriteLine(password);
                        }
                        if (args.Data.Contains("Please enter your username"))
                        {
                            OpenConnectProcess.StandardInput.WriteLine(userName);
                        }
                    });

                };

                Tools.Log("\n OPENCONNECT START");

                Tools.Log("\nExecutable: " + OpenConnectProcess.StartInfo.FileName);
                Console.WriteLine("\nExecutable: " + OpenConnectProcess.StartInfo.FileName);


                Tools.Log("\nArguments: " + OpenConnectProcess.StartInfo.Arguments);
                Console.WriteLine("\nArguments: " + OpenConnectProcess.StartInfo.Arguments);

                OpenConnectProcess.Start();

                OpenConnectProcess.BeginOutputReadLine();

                OpenConnectProcess.BeginErrorReadLine();

                // AutoFlush sends each WriteLine to the process immediately, so a prompt gets its
                // answer without waiting for a buffer to fill.
                OpenConnectProcess.StandardInput.AutoFlush = true;
                
                // Kept so Close() can kill openconnect when the user disconnects.
                ProcessId = OpenConnectProcess.Id;

                // Returns once "Configured as" has set IsConnect, or once openconnect has exited
                // and its output has been drained.
                await WaitForConnectOrExit(OpenConnectProcess);
                
                return IsConnect;
            }
            catch (Exception ex)
            {
                
                // A failure in setup or start leaves no process to track, so the id is reset and
                // false is returned.
                ProcessId = 0;

                Tools.Log($"\nCisco : {ex.Message}");

                IsConnect = false;
                
                return false;
            }
        }
    }
}

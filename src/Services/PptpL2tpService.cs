/*
 * Dials a Windows RAS VPN connection through DotRas, using PPTP, L2TP with a pre-shared key, or
 * IKEv2, and tears it down again. Connect creates an entry named by _adapterName in the all-users
 * phone book, dials it asynchronously and awaits the DialCompleted handler before returning
 * IsConnect. The dialer and the connection handle are static fields, so the static kill and
 * killNow can cancel a dial or hang up without an instance. They hold one dial at a time, and each
 * new Connect disposes the previous dialer. killNow also deletes the phone book entry, which must
 * be gone before Connect will dial again.
 */
using DotRas;
using System;
using System.Net;
using System.Threading.Tasks;
using VelvaRix.App.Helpers;
using System.Linq;

namespace VelvaRix.App.Services
{
    public class PptpL2tpService : BaseVpnService
    {
        /// <summary>
        /// Shared by every instance; it is replaced on each Connect and read by killNow to cancel a
        /// dial still in progress.
        /// </summary>
        static RasDialer _dialer;

        /// <summary>
        /// Handle returned by the last DialAsync call, used by killNow to find the active
        /// connection to hang up.
        /// </summary>
        static RasHandle _handle;

        /// <summary>
        /// Server IP address
        /// </summary>
        public string ServerIp = String.Empty;

        /// <summary>
        /// Виртуальный сетевой адаптер
        /// </summary>
        static string _adapterName = "xxxx";

        /// <summary>
        /// Our protocol type
        /// </summary>
        public string VpnProtocol = string.Empty;

        /// <summary>
        /// Set only when configFile contains a colon; it is stored as the client pre-shared key for
        /// L2TP.
        /// </summary>
        public string PreSharedKey = string.Empty;

        public override async Task<bool> Connect(string configFile, string userName, string password, string serverName
            , string protocol)
        {
            IsConnecting = true;
            this.ServerValue = serverName;
            this.ProtocolValue = protocol;

            ServerIp = configFile;
            VpnProtocol = protocol;


            if (configFile.Contains(":"))
            {
                ServerIp = configFile.Split(':')[0];
                PreSharedKey = configFile.Split(':')[1];
            }

            Console.WriteLine("=== Starting VPN Connect ===");
            Console.WriteLine("ServerIp: " + ServerIp);
            Console.WriteLine("PreSharedKey: " + (string.IsNullOrEmpty(PreSharedKey) ? "" : "****"));

            Console.WriteLine("username: " + userName);
            Console.WriteLine("password: " + (string.IsNullOrEmpty(password) ? "" : "****"));

            try
            {                
                _dialer?.Dispose();
                _dialer = new RasDialer();
                // DialCompleted completes this, so Connect can await the end of the asynchronous
                // dial.
                var dialed = new TaskCompletionSource<bool>();
                using (var book = new RasPhoneBook())
                {
                    Console.WriteLine("Opening PhoneBook...");
                    book.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers));

                    // If an entry with this name is left over, this attempt starts background
                    // cleanup and reports failure instead of dialing; a later call can proceed
                    // once the entry has been removed.
                    if (book.Entries.Contains(_adapterName))
                    {
                        kill();
                        IsConnecting = false;
                        return false;
                    }

                    Console.WriteLine("Selected protocol: " + VpnProtocol);
                    RasEntry entry;

                    // Protocol names match case-insensitively, and anything other than pptp or
                    // l2tp gets an IKEv2 entry.
                    if (VpnProtocol.Equals("pptp", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Creating PPTP entry...");
                        entry = RasEntry.CreateVpnEntry(_adapterName, ServerIp, RasVpnStrategy.PptpOnly, RasDevice.GetDeviceByName("(PPTP)", RasDeviceType.Vpn));

                    }
                    else if (VpnProtocol.Equals("l2tp", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Creating L2TP entry...");
                        entry = RasEntry.CreateVpnEntry(_adapterName, ServerIp, RasVpnStrategy.L2tpOnly, RasDevice.GetDeviceByName("(L2TP)", RasDeviceType.Vpn));
                    }
                    else {
                        Console.WriteLine("Creating Ikev2 entry...");
                        entry = RasEntry.CreateVpnEntry(_adapterName, ServerIp, RasVpnStrategy.IkeV2Only, RasDevice.GetDeviceByName("(IKEv2)", RasDeviceType.Vpn));
                    }

                    Console.WriteLine("Adding entry to phone book...");
                    // The entry is added first; the options set below are written back by Update,
                    // which applies changes to an entry already in the phone book.
                    book.Entries.Add(entry);

 

                    entry.Options.PreviewDomain = false;
                    entry.Options.ShowDialingProgress = false;
                    entry.Options.PromoteAlternates = false;
                    entry.Options.DoNotNegotiateMultilink = false;
                    entry.EncryptionType = RasEncryptionType.Require;


                    // The pre-shared key is stored with the entry only for L2TP.
                    if (VpnProtocol.Equals("L2TP", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("Setting pre-shared key...");
                        entry.Options.UsePreSharedKey = true;
                        entry.UpdateCredentials(RasPreSharedKey.Client, PreSharedKey);
                    }

                    entry.Update();

                    _dialer.EntryName = _adapterName;
                    _dialer.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers);
                    _dialer.Credentials = new NetworkCredential(userName, password);

                    _dialer.StateChanged += (sender, args) =>
                    {
                        Console.WriteLine($"Dialing State Changed: {args.State}");
                    };                    

                    // Every outcome except a successful connection schedules cleanup and clears
                    // IsConnecting; success sets IsConnect and leaves IsConnecting as it was.
                    _dialer.DialCompleted += (sender, args) =>
                    {


                        if (args.Cancelled)
                        {
                            Console.WriteLine("Dial canceled by user.");
                            kill();
                            IsConnecting = false;
                        }
                        else if (args.TimedOut)
                        {
                            Console.WriteLine("Dial timed out.");
                            kill();
                            IsConnecting = false;
                        }
                        else if (args.Error != null)
                        {
                            Console.WriteLine("Dial error: " + args.Error.Message); 
                            kill();
                            IsConnecting = false;
                        }
                        else if (args.Connected)
                        {
                            Console.WriteLine("Dial succeeded and connected!");   

                            IsConnect = true;
                        }
                        else
                        {
                            Console.WriteLine("Dial failed.");
                            kill();
                            IsConnecting = false;
                        }
                        // This runs on every branch and releases the await in Connect;
                        // TrySetResult ignores any repeated call.
                        dialed.TrySetResult(true);
                    };

                    Console.WriteLine("Starting async dial...");
                    // DialAsync returns at once, and the outcome arrives later through
                    // DialCompleted.
                    _handle = _dialer.DialAsync();
                }//USING


                // The static dialer, handle and entry name are also published through the
                // base-class properties.
                Handle = _handle;
                Dialer = _dialer;
                AdapterName = _adapterName;
                // Connect returns once the dial has ended, with its outcome.
                await dialed.Task;

            }catch (Exception ex)
            {
                Console.WriteLine("Exception in Connect(): " + ex.ToString());
                // An exception at any step runs the same cleanup as a failed dial.
                kill();
                IsConnecting = false;
            }
            return IsConnect;

        }

        /// <summary>
        /// killNow runs on the thread pool, so callers such as the DialCompleted handler return
        /// without waiting for the hang-up or the entry removal.
        /// </summary>
        public static void kill()
        {
            System.Threading.Tasks.Task.Run(() => {
                killNow();            
            });

        }
        public static void killNow()
        {
            Console.WriteLine("=== Disconnecting VPN ===");

            try
            {
                // A dial still in progress is cancelled; otherwise the handle from the last dial
                // is used to find and hang up a live connection.
                if (_dialer?.IsBusy ?? false)
                {
                    Console.WriteLine("Canceling async dial...");
                    _dialer.DialAsyncCancel();
                }
                else if (_handle != null)
                {
                    var rasConnection = RasConnection.GetActiveConnectionByHandle(_handle);
                    if (rasConnection != null)
                    {
                        Console.WriteLine("Hanging up connection...");
                        rasConnection.HangUp();
                    }
                    else
                    {
                        Console.WriteLine("No active connection found.");
                    }
                }

                // The entry is removed even when nothing was connected, so the next Connect is not
                // refused because of it.
                using (var book = new RasPhoneBook())
                {
                    book.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers));

                    if (book.Entries.Contains(_adapterName))
                    {
                        Console.WriteLine("Removing VPN entry from phone book.");
                        book.Entries.Remove(_adapterName);
                    }
                }

            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so cleanup never throws to its caller.
                Console.WriteLine("Exception in Disconnect(): " + ex.ToString());
            }
    }

    
    }
}

/*
 * Static helpers shared across the WPF client: a lock-guarded file logger, modal error and expiry
 * dialogs run on the UI thread, and header wiring that switches btnHU between an account action
 * and a back action depending on the page in PageFrame. A per-user registry key holds the saved
 * login, with the password protected by DPAPI. The same key holds the firstTime flag that
 * InstallTapDriver checks before running tapinstall from the folder getDriverPath picks. Other
 * helpers build a machine id from WMI queries, write the per-user Internet Settings proxy values,
 * launch hidden processes, pick a free loopback port and decrypt hex-wrapped AES text.
 */
using Microsoft.Win32;
using VelvaRix.App.CustomControls;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using VelvaRix.App.Pages;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
namespace VelvaRix.App.Helpers
{

    public static class Tools
    {
        public static readonly string AppDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Serialises appends from concurrent threads so that entries in Log.txt do not interleave.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly string _logFilePath = Path.Combine(AppDirectory, "Log.txt");
        public const string Success = "SUCCESS";
        public const string Error = "ERROR";
        public const string Authenticate = "AUTHENTICATE_ERROR";

        public const string openvpnProtocol = "openvpn";
        public const string v2rayProtocol = "v2ray";
        public const string ciscoProtocol = "cisco";
        public const string wireguardProtocol = "wireguard";
        public const string warpProtocol = "warp";
        public const string pptpProtocol = "pptp";
        public const string l2tpProtocol = "l2tp";
        public const string stunnelProtocol = "stunnel";
        public const string ikev2Protocol = "ikev2";

        /// <summary>
        /// Appends one timestamped entry to Log.txt. An exception is expanded into its type,
        /// message, source and stack trace; any other object is written with ToString, and null
        /// gives empty text after the timestamp. Any failure inside the try, such as a locked file,
        /// is reported on the console rather than thrown, so logging does not break the caller.
        /// </summary>
        public static void Log(object message)
        {
            var logMessage = "";

            try
            {
                lock (_lock)
                {
                    if (message is Exception ex)
                    {
                        logMessage += "⚠️ [Exception]\n";
                        logMessage += $"Type: {ex.GetType().FullName}\n";
                        logMessage += $"Message: {ex.Message}\n";
                        logMessage += $"Source: {ex.Source}\n";
                        logMessage += $"StackTrace:\n{ex.StackTrace}\n";

                        // بررسی خطی اگر موجود بود:
                        if (!string.IsNullOrEmpty(ex.StackTrace))
                        {
                            // Takes the first stack frame that contains ':line' as a pointer to
                            // where the exception arose. That marker appears only when line
                            // information is available.
                            var line = ex.StackTrace
                                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                .FirstOrDefault(l => l.Contains(":line"));
                            if (line != null)
                                logMessage += $"📍 Likely Error Line: {line.Trim()}\n";
                        }
                    }
                    else
                    {
                        logMessage = message?.ToString();
                    }

                    // The timestamp is local time in yyyy-MM-dd HH:mm:ss form. The trailing
                    // newline separates entries, and exception entries span several lines.
                    File.AppendAllText(_logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {logMessage}\n");

                }
            }
            catch (Exception ex1)
            {
                Console.WriteLine("Logging error: " + ex1.Message);
            }
        }
        /// <summary>
        /// Shows an ErrorMessageBox modally. Dispatcher.Invoke runs it on the UI thread and blocks
        /// the calling thread until the user closes the dialog, so any code after a call to this
        /// method waits for that.
        /// </summary>
        public static void MessageBox(string message)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ErrorMessageBox errorMessageBox = new ErrorMessageBox(message);
                errorMessageBox.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                // WPF rejects an Owner window that has not been shown, so the main window becomes
                // the owner only once it is visible. Otherwise the dialog is centred on screen on
                // its own.
                if (System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsVisible) // اگر MainWindow نمایش داده شده است
                {
                    errorMessageBox.Owner = System.Windows.Application.Current.MainWindow;
                }
                errorMessageBox.ShowDialog();
            });
        }

        /// <summary>
        /// Uses the same blocking, modal pattern as MessageBox, with an ExpiredMessageBox and a
        /// fixed message.
        /// </summary>
        public static void ExpiredMessageBox()
        {
            var message = "این سرویس به اتمام رسیده است لطفا برای تمدید یا خرید سرویس جدید اقدام کنید";
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                ExpiredMessageBox errorMessageBox = new ExpiredMessageBox(message); 
                errorMessageBox.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                if (System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsVisible) 
                {
                    errorMessageBox.Owner = System.Windows.Application.Current.MainWindow;
                }
                errorMessageBox.ShowDialog();
            });
        }

        /// <summary>
        /// Holds the one handler EnableHeader has put on btnHU, replaced on every navigation; a
        /// class of its own, so that Tools' other helpers load without WPF.
        /// </summary>
        private static class HeaderButton
        {
            public static System.Windows.RoutedEventHandler Click;
        }

        /// <summary>
        /// Updates the header for the page currently in PageFrame, and does nothing if the main
        /// window, PageFrame or grdHeader is missing. On UserPage, btnHU becomes a back arrow that
        /// goes to ConnectedPage or a new MainPage depending on IsConnect. On MainPage or
        /// ConnectedPage, it opens a new UserPage.
        /// </summary>
        public static void EnableHeader()
        {
            if (System.Windows.Application.Current.MainWindow is null)
                return;
            if (!(System.Windows.Application.Current.MainWindow.FindName("PageFrame") is System.Windows.Controls.Frame frame))
                return;
            if (!(System.Windows.Application.Current.MainWindow.FindName("grdHeader") is System.Windows.Controls.Grid grid))
                return;
            // This method only ever shows grdHeader; it does not hide it again when the frame
            // holds LoginPage.
            if (!(frame.Content is LoginPage))
                grid.Visibility = System.Windows.Visibility.Visible;
            if (frame.Content is UserPage userPage)
            {
                var btn = System.Windows.Application.Current.MainWindow.FindName("btnHU") as ccButton;
                btn.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/icons8_reply_arrow_500px_1.png"));
                // Removing the stored delegate before adding the new one keeps exactly one handler
                // on btnHU across repeated calls. On the first call the field is null and the
                // removal does nothing.
                btn.Click -= HeaderButton.Click;
                btn.Click += HeaderButton.Click = (object sender, System.Windows.RoutedEventArgs args) =>
                {
                    // IsConnect is read when the button is clicked, not when the handler is
                    // created, so the target follows the connection state at that moment.
                    if (ZenleFen.Instance.IsConnect)
                        frame.NavigationService.Navigate(ZenleFen.ConnectedPage);
                    else
                        frame.NavigationService.Navigate(new MainPage());
                };
            }
            else if (frame.Content is VelvaRix.App.Pages.MainPage || frame.Content is VelvaRix.App.Pages.ConnectedPage)
            {
                var btn = System.Windows.Application.Current.MainWindow.FindName("btnHU") as ccButton;
                btn.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/account-icon.png"));
                btn.Click -= HeaderButton.Click;
                btn.Click += HeaderButton.Click = (object sender, System.Windows.RoutedEventArgs args) =>
                {
                    frame.NavigationService.Navigate(new UserPage());
                };
            }

        }

        public static string GetVersion()
        {
            Version version = System.Windows.Application.ResourceAssembly.GetName().Version;
            return $"{version.Major}.{version.Minor}";
        }

        /// <summary>
        /// Upper-cases the first character using the current culture, so "warp" becomes "Warp". An
        /// empty string throws, because text[0] does not exist.
        /// </summary>
        public static string CapitalizeFirstLetter(this string text)
        {
            return char.ToUpper(text[0]) + text.Substring(1);
        }


        #region Registry
        /// <summary>
        /// Per-user registry key that stores the saved login and the firstTime flag.
        /// </summary>
        private static readonly string _key = @"SOFTWARE\AppVelvaRix";
        /// <summary>
        /// Creates the key if needed and stores the user name as plain text and the password as
        /// DPAPI-protected Base64. It returns true whenever no exception is thrown.
        /// </summary>
        public static bool SavePasswordToRegistry(string username, string password)
        {
            var subKey = Registry.CurrentUser.CreateSubKey(_key);
            subKey.SetValue("UserName", username);
            subKey.SetValue("Password", EncryptionHelper.Encrypt(password));
            subKey.Close();
            return true;
        }

        /// <summary>
        /// Returns null when the key is missing or holds no password. Otherwise it decrypts the
        /// password, which succeeds only for the Windows user who saved it. UserName may be null if
        /// only the password value exists.
        /// </summary>
        public static UserAndPassword GetPasswordFromRegistry()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(_key);

            if (key != null)
            {
                var username = key.GetValue("UserName")?.ToString();
                string encryptedPassword = key.GetValue("Password")?.ToString();
                key.Close();

                if (!string.IsNullOrEmpty(encryptedPassword))
                {
                    string password = EncryptionHelper.Decrypt(encryptedPassword);
                    return new UserAndPassword
                    {
                        Password = password,
                        UserName = username
                    };
                }
            }

            return null;
        }
        /// <summary>
        /// Removes the whole key, so the saved login and the firstTime flag go together and
        /// GetFirstTime reports true afterwards. With this overload, a missing key throws
        /// ArgumentException.
        /// </summary>
        public static void DeleteSubKey()
        {
            Registry.CurrentUser.DeleteSubKey(_key);
        }
        #endregion
        #region System Info
        /// <summary>
        /// Builds an identifier of the form CPUID_OsName-WindowsUser, for example
        /// "BFEBFBFF000906EA_Windows 11-user".
        /// </summary>
        public static string CurrentId(string userName)
        {
            return $"{GetCpuId()}_{OsVersion()}-{Environment.UserName}";
        }
        /// <summary>
        /// Reads the OS caption from WMI, removes "Microsoft" and keeps the first two words, so
        /// "Microsoft Windows 11 Pro" gives "Windows 11". Only the first result is used. No result,
        /// or any exception (including one from a one-word caption), gives "UnknownWindows".
        /// </summary>
        private static string OsVersion()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        string caption = os["Caption"].ToString();
                        return caption.Replace("Microsoft", "").Trim().Split(' ')[0] + " " + caption.Replace("Microsoft", "").Trim().Split(' ')[1];
                    }
                }
            }
            catch
            {

            }
            return "UnknownWindows";
        }
        /// <summary>
        /// Queries ProcessorId for every processor. With several processors, each one overwrites
        /// the previous value, so the last wins; with none, the result is an empty string.
        /// </summary>
        public static string GetCpuId()
        {
            string cpuId = string.Empty;
            using (ManagementObjectSearcher mos = new ManagementObjectSearcher("select ProcessorId from Win32_Processor"))
            using (ManagementObjectCollection results = mos.Get())
            foreach (ManagementObject mo in results)
            {
                cpuId = mo["ProcessorId"].ToString();
                mo.Dispose();
            }
            return cpuId;
        }

        #endregion

        #region HttpProxy
        /// <summary>
        /// Writes the current user's Internet Settings proxy values: ProxyServer from the given
        /// address and port, ProxyEnable from status (1 turns the proxy on, 0 turns it off), and a
        /// bypass list.
        /// </summary>
        public static void SetProxy(string serverAddress, int port, int status = 1)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings", true))
            {
                key.SetValue("ProxyServer", serverAddress + port.ToString());
                key.SetValue("ProxyEnable", status);
                // The bypass list covers localhost, the 127 loopback range, the private 10, 172.16
                // to 172.31 and 192.168 ranges, and <local> for plain host names.
                key.SetValue(
                    "ProxyOverride",
                    "localhost,127.*,10.*,172.16.*,172.17.*,172.18.*,172.19.*,172.20.*,172.21.*,172.22.*,172.23.*,172.24.*,172.25.*,172.26.*,172.27.*,172.28.*,172.29.*,172.30.*,172.31.*,192.168.*,<local>");
            }
        }
        #endregion

        /// <summary>
        /// Starts a hidden process with redirected streams and echoes non-empty output and error
        /// lines to the console; error lines go through the UI dispatcher first. It waits at most
        /// one second. Disposing the Process afterwards only releases the handle; it does not stop
        /// a process that is still running.
        /// </summary>
        public static void RunCommand(string fileName, string arguments)
        {
            using Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Verb = "runas"
                }
            };
            process.OutputDataReceived += (sender, eventArgs) =>
            {
                if (!string.IsNullOrEmpty(eventArgs.Data))
                    Console.WriteLine("RUN COMMAND : " + eventArgs.Data);
            };
            process.ErrorDataReceived += (sender, args) =>
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!string.IsNullOrWhiteSpace(args.Data))
                    {
                        Console.WriteLine("RUN COMMAND : " + args.Data);
                    }
                });
            };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit(1000);
        }

        /// <summary>
        /// Passes the text to PowerShell as a -Command argument in a hidden window and blocks, with
        /// no time limit, until PowerShell exits.
        /// </summary>
        private static void RunCommand(string command)
        {
            using (var process = Process.Start(new ProcessStartInfo("powershell", $"-Command \"{command}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Verb = "runas",

            }))
            {
                process.WaitForExit();
            }
        }
        /// <summary>
        /// Installs the TAP adapter from the bundled driver folder when GetFirstTime reports true
        /// or force is set. Without a driver folder it returns at once; getDriverPath has already
        /// shown its own dialog in that case.
        /// </summary>
        public static void InstallTapDriver(bool force = false)
        {

            var path = getDriverPath();
            Tools.Log("DRIVER PATH: " + path);
            if (path == null) return;
            var tapinstallPath = Path.Combine(path, "tapinstall.exe");

            if (GetFirstTime() || force)
            {
                Tools.Log("Install Tap Driver");
                // This dialog is modal and blocks until closed, so tapinstall starts only after
                // the user dismisses it.
                Tools.MessageBox("درایور مورد نیاز نصب نیست\nبرای نصب ابتدا این پیغام رو بسته، چند ثانیه صبر کنید، درصورت ظاهر شدن پیغام جدید گزینه install را بزنید");
                string infPath = Path.Combine(path, "OemVista.inf");

                using Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = tapinstallPath,
                        Arguments = $"install \"{infPath}\" tap0901",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        Verb = "runas"
                    }
                };
                // Output and error lines from tapinstall are logged as they arrive. These events
                // fire only because BeginOutputReadLine and BeginErrorReadLine are called after
                // Start.
                process.OutputDataReceived += (sender, x) =>
                {
                    if (!string.IsNullOrWhiteSpace(x.Data))
                    {
                        Tools.Log("INSTALL TAP DRIVER: " + x.Data);
                    }
                };

                process.ErrorDataReceived += (sender, x) =>
                {
                    if (!string.IsNullOrWhiteSpace(x.Data))
                    {

                        Tools.Log("INSTALL TAP DRIVER ERROR: " + x.Data);
                    }
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Waits with no time limit for tapinstall to finish, then records the exact
                // command line in the log.
                process.WaitForExit();
                Tools.Log("INSTALL TAP DRIVER COMMAND: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
            }
        }

        /// <summary>
        /// Returns true unless the key exists and its firstTime value, trimmed and lower-cased, is
        /// "false". A missing key, a missing value or any other text all count as first time.
        /// </summary>
        public static bool GetFirstTime()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_key))
            {
                if (key != null)
                {
                    var firstTime = key.GetValue("firstTime")?.ToString()?.Trim().ToLower();
                    if (firstTime == "false")
                    {
                        return false;
                    }
                }
                return true;
            }
        }


        /// <summary>
        /// Decrypts text stored as hex of a Base64 string of AES-128-CBC ciphertext with PKCS7
        /// padding, using the fixed key and IV below.
        /// </summary>
        public static class CryptoHandler
        {
            private const string INIT_VECTOR = "YOUR_16_CHAR_IV!";
            private const string SECRET_KEY = "YOUR_16_CHAR_KEY";
            private const string CIPHER_NAME = "AES";
            private const int KEY_SIZE = 128;
            private const int BLOCK_SIZE = 128;

            /// <summary>
            /// Turns each pair of hex digits into one byte, so "4142" gives {0x41, 0x42}. An odd
            /// trailing digit is ignored, and a non-hex pair throws FormatException.
            /// </summary>
            public static byte[] HexDecode(string hex)
            {
                byte[] bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return bytes;
            }

            /// <summary>
            /// Removes the layers in order: hex to bytes, bytes to a UTF-8 Base64 string, Base64 to
            /// ciphertext, then AES. Any failure, from bad hex to wrong padding, returns null
            /// instead of throwing.
            /// </summary>
            public static string DecryptThis(string encryptedText)
            {
                try
                {
                    byte[] encryptedTextDecoded = HexDecode(encryptedText);
                    string asString = System.Text.Encoding.UTF8.GetString(encryptedTextDecoded);
                    byte[] initialVectorBytes = System.Text.Encoding.UTF8.GetBytes(INIT_VECTOR);
                    byte[] cipherTextBytes = Convert.FromBase64String(asString);
                    // The key buffer is BLOCK_SIZE/8 = 16 bytes. A shorter UTF-8 key is padded
                    // with zeros, and a longer one is cut to 16 bytes.
                    byte[] keyBytes = new byte[BLOCK_SIZE / 8];
                    byte[] userkeybytes = System.Text.Encoding.UTF8.GetBytes(SECRET_KEY);

                    int len = userkeybytes.Length;
                    if (len < keyBytes.Length)
                        Buffer.BlockCopy(userkeybytes, 0, keyBytes, 0, len);
                    else
                        Array.Copy(userkeybytes, keyBytes, keyBytes.Length);

                    using (Aes aesCipher = Aes.Create())
                    {
                        aesCipher.KeySize = KEY_SIZE;
                        aesCipher.BlockSize = BLOCK_SIZE;
                        aesCipher.Key = keyBytes;
                        // The IV is the UTF-8 bytes of INIT_VECTOR and must be exactly 16 bytes
                        // long. Otherwise this assignment throws and the method returns null.
                        aesCipher.IV = initialVectorBytes;
                        aesCipher.Mode = CipherMode.CBC;
                        aesCipher.Padding = PaddingMode.PKCS7;

                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aesCipher.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(cipherTextBytes, 0, cipherTextBytes.Length);
                                // FlushFinalBlock decrypts the last block and strips its padding
                                // before the buffer is read. Reading the buffer earlier would miss
                                // the final block.
                                cryptoStream.FlushFinalBlock();
                                byte[] plainTextBytes = memoryStream.ToArray();
                                return System.Text.Encoding.UTF8.GetString(plainTextBytes);
                            }
                        }
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Picks the driver folder under Assest\Drivers: on 64-bit Windows, "64x" if it exists,
        /// else "64"; on 32-bit Windows, "86x" if it exists, else "32". If the chosen folder is
        /// missing, it logs the path, shows a dialog and returns null.
        /// </summary>
        public static string getDriverPath()
        {
            var driversPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assest", "Drivers");
            var x64_86x = Environment.Is64BitOperatingSystem ? Directory.Exists(Path.Combine(driversPath, "64x")) ? "64x" : "64" : Directory.Exists(Path.Combine(driversPath, "86x")) ? "86x" : "32";
            var path = Path.Combine(driversPath, x64_86x);
            if (!Directory.Exists(path))
            {
                Log("Driver path does not exist: " + path);
                Tools.MessageBox("پوشه درایور یافت نشد.");
                return null;
            }
            return path;
        }

        /// <summary>
        /// Binds a listener to loopback port 0 so the OS assigns a free port, reads that port
        /// number and releases the port straight away.
        /// </summary>
        public static int FindOpenPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int openPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return openPort;
        }

        /// <summary>
        /// Wraps DPAPI with CurrentUser scope, so text encrypted here can be decrypted only by the
        /// same Windows user. The encrypted result is kept as Base64.
        /// </summary>
        public static class EncryptionHelper
        {
            private static readonly byte[] Key = Encoding.UTF8.GetBytes("YOUR_KEY_HERE");
            private static readonly byte[] IV = Encoding.UTF8.GetBytes("YOUR_IV_HERE"); 
            public static string Encrypt(string plainText)
            {
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                byte[] encrypted = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(encrypted);
            }

            /// <summary>
            /// Throws FormatException for text that is not Base64, and CryptographicException for
            /// data protected by another user or on another machine.
            /// </summary>
            public static string Decrypt(string cipherText)
            {
                byte[] encryptedData = Convert.FromBase64String(cipherText);
                byte[] decrypted = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
        }
    }
}

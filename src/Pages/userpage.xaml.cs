/*
 * Backs the account page. Any mouse press on the page closes the main window's spMenu. The
 * recharge action takes the recharge link from ZenleFen's server response and opens it through
 * the shell. EnsureHttp adds an https scheme when the link has none.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelvaRix.App.Helpers;

namespace VelvaRix.App.Pages
{
    public partial class UserPage : Page
    {
        public UserPage()
        {
            InitializeComponent();
        }

        private void UserPage_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var spMenu = Application.Current.MainWindow?.FindName("spMenu") as StackPanel;
            spMenu.Tag = "close";
        }

        /// <summary>
        /// Does nothing when there is no response, when the link is blank, or when it is the "-1"
        /// value.
        /// </summary>
        private void UserPage_Recharge(object sender, RoutedEventArgs routedEventArgs)
        {
            var raw = ZenleFen.Instance.ServerResponse?.RechargeAccountLink;
            if (string.IsNullOrWhiteSpace(raw) || raw == "-1")
                return; 

            var url = EnsureHttp(raw);
            if (!string.IsNullOrWhiteSpace(url))
            {
                // UseShellExecute lets the system open the URL with its default handler instead of
                // trying to start it as a program.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
        }

        private string EnsureHttp(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return raw;
         
            if (Regex.IsMatch(raw, @"^\s*https?://", RegexOptions.IgnoreCase))
                return raw.Trim();
           
            return "https://" + raw.Trim().TrimStart('/');
        }
    }
}

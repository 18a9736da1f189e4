/*
 * Builds the protocol picker and the region and server lists from ZenleFen, keeps the chosen
 * protocol and server in that shared singleton, and starts a tunnel from them. The constructor
 * creates one radio button per protocol. RebuildRegionsForProtocol then fills the server panel,
 * and ReselectPreviouslyChosenServer restores an earlier server choice by its id. Picking a
 * protocol clears the stored server and rebuilds the regions, while clicking a server stores it
 * and closes the list. ConnectToServer_OnClick picks a service class by protocol name, subscribes
 * to its state events and connects, and VpnOnConnectionStateChanged moves to ConnectingPage once a
 * connecting state is reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelvaRix.App.CustomControls;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using VelvaRix.App.Service;
using VelvaRix.App.Services;

namespace VelvaRix.App.Pages
{
    public partial class MainPage : Page
    {
        /// <summary>
        /// Mirrors the last ConnectionStateChanged event, together with IsConnecting; only
        /// VpnOnConnectionStateChanged writes them.
        /// </summary>
        public bool IsConnect { get; set; }
        public bool IsConnecting { get; set; }

        public MainPage()
        {
            InitializeComponent();

            Tools.SetProxy("127.0.0.1:", 0, 0);

            
            List<string> lstProtocols = ZenleFen.Instance.InitializeProtocols();

           
            // A protocol kept in ZenleFen from an earlier visit wins, otherwise the first listed
            // one is used; e.g. a saved "cisco" stays selected even when "openvpn" is listed
            // first. With an empty list this is null and no button starts checked.
            string selected =
                !string.IsNullOrWhiteSpace(ZenleFen.Instance.SelectProtocol)
                    ? ZenleFen.Instance.SelectProtocol
                    : lstProtocols.FirstOrDefault();

            // Written back so that later reads of SelectProtocol see the default chosen here.
            ZenleFen.Instance.SelectProtocol = selected;

            var rdStyle = FindResource("RbService") as Style;

            spServices.Children.Clear();
            foreach (var a in lstProtocols)
            {
                RadioButton nRd;
                // V2ray gets a longer display label instead of its plain name; RdOnChecked maps
                // that exact label back to "V2ray", so both strings must change together.
                if (a.ToLower() == "v2ray")
                {
                  nRd = new RadioButton()
                  {
                      Content = "V2ray (فقط برای مرورگر)",
                      Style = rdStyle,
                      IsChecked = string.Equals(a, selected, StringComparison.OrdinalIgnoreCase),
                  };
                }
                else
                {
                    nRd = new RadioButton()
                    {
                        Content = a,
                        Style = rdStyle,
                        IsChecked = string.Equals(a, selected, StringComparison.OrdinalIgnoreCase),
                    };
                }

                // Subscribed only after IsChecked was set in the initializer, so the preselected
                // button raises no RdOnChecked during construction and the stored server is not
                // cleared.
                nRd.Checked += RdOnChecked;
                spServices.Children.Add(nRd);
            }

            
            // The regions must exist before the reselect step below, which searches them.
            RebuildRegionsForProtocol(selected);

          
            ReselectPreviouslyChosenServer();
        }

        
        /// <summary>
        /// Replaces every region expander with the ones ZenleFen builds for the protocol and
        /// wires each one's SelectServerClick to Ex_Click; without the Clear, switching protocols
        /// would stack the old regions under the new ones.
        /// </summary>
        private void RebuildRegionsForProtocol(string protocol)
        {
            spRegions.Children.Clear();

            var expanders = ZenleFen.Instance.InitializeServers(protocol);
            foreach (var ex in expanders)
            {
                ex.SelectServerClick += Ex_Click;
                spRegions.Children.Add(ex);
            }
        }

       
        /// <summary>
        /// Finds the expander item whose server id equals the stored selection, checks it, and
        /// stores that item in ZenleFen so the selection points at a control that is actually
        /// shown. It returns early when nothing is stored, and when no item matches, the stored
        /// selection stays unchanged.
        /// </summary>
        private void ReselectPreviouslyChosenServer()
        {
            var chosen = ZenleFen.Instance.SelectedServer;      
            if (chosen?.Server == null) return;

            var serverId = chosen.Server.ServerId;

            
            // The search walks the logical tree, so items are found as soon as the expanders are
            // built, before they have visuals; the first match ends the loop.
            foreach (var child in spRegions.Children.OfType<DependencyObject>())
            {
                var match = FindDescendants<ExpanderItem>(child)
                            .FirstOrDefault(ei => ei?.Server?.ServerId == serverId);

                if (match != null)
                {
                    match.IsChecked = true;
                    ZenleFen.Instance.SelectedServer = match;
                    break;
                }
            }
        }

        /// <summary>
        /// Lazily walks the logical tree depth first, yielding each T before its own descendants;
        /// the starting node itself is never yielded.
        /// </summary>
        private static IEnumerable<T> FindDescendants<T>(DependencyObject d) where T : DependencyObject
        {
            if (d == null) yield break;

            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
            {
                if (child is T t) yield return t;

                foreach (var x in FindDescendants<T>(child))
                    yield return x;
            }
        }

        /// <summary>
        /// Runs when a protocol button becomes checked. It closes the protocol list, stores the
        /// protocol name, drops the server choice because that server belonged to the old protocol,
        /// and rebuilds the regions.
        /// </summary>
        private void RdOnChecked(object sender, RoutedEventArgs e)
        {
            var rb = sender as RadioButton;
            if (rb == null) return;

            bxServices.Tag = "close";

           
            // Turns the V2ray display label back into the plain name, which the switch in
            // ConnectToServer_OnClick lowercases to match "v2ray".
            if (rb.Content?.ToString() == "V2ray (فقط برای مرورگر)")
                ZenleFen.Instance.SelectProtocol = "V2ray";
            else
                ZenleFen.Instance.SelectProtocol = rb.Content?.ToString();

            
            ZenleFen.Instance.SelectedServer = null;

           
            RebuildRegionsForProtocol(ZenleFen.Instance.SelectProtocol);
        }

        /// <summary>
        /// Raised by an expander's SelectServerClick, with the clicked ExpanderItem as sender; the
        /// server list closes after the item is stored.
        /// </summary>
        private void Ex_Click(object sender, RoutedEventArgs e)
        {
            ZenleFen.Instance.SelectedServer = sender as ExpanderItem;
            bxServers.Tag = "close";
        }

        /// <summary>
        /// Climbs parents from source until it meets parent (true) or passes the root (false); a
        /// null source gives false.
        /// </summary>
        private bool IsDescendantOf(DependencyObject source, DependencyObject parent)
        {
            while (source != null)
            {
                if (source == parent) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// Opening the protocol list also clears the stored server, so a new protocol choice cannot
        /// keep a server from another protocol.
        /// </summary>
        private void BtnSelectServices_OnClick(object sender, RoutedEventArgs e)
        {
            bxServices.Tag = "open";
            ZenleFen.Instance.SelectedServer = null;
        }

        private void OpenRegion_OnClick(object sender, RoutedEventArgs e)
        {
            bxServers.Tag = bxServers.Tag == "close" ? "open" : "close";
        }

        /// <summary>
        /// Closes the server drop-down and the main window's spMenu whenever a press lands outside
        /// bxServers; presses inside bxServers leave both open. Any exception is swallowed.
        /// </summary>
        private void MainPage_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var source = e.OriginalSource as DependencyObject;
                var border = this.FindName("bxServers") as Border;

                if (!IsDescendantOf(source, border))
                {
                    if (border != null) border.Tag = "close";
                    var spMenu = Application.Current.MainWindow.FindName("spMenu") as StackPanel;
                    spMenu.Tag = "close";
                }
            }
            catch (Exception exception)
            {
                // ignored
            }
        }

        private void ConnectToServer_OnClick(object sender, RoutedEventArgs e)
        {
            // ReadyToConnect gates the whole connect path; when it fails, only a message box is
            // shown.
            if (ZenleFen.Instance.ReadyToConnect())
            {
                var serverId = ZenleFen.Instance.SelectedServer.Server.ServerId;
                var serverName = ZenleFen.Instance.SelectedServer.Server.ServerName;
                // Null server credentials become empty so the checks below fall back to the
                // account's credentials; e.g. a server with no username connects with
                // ZenleFen.UserName.
                var serverUsername = ZenleFen.Instance.SelectedServer.Server.ServerUsername ?? string.Empty;
                var serverPassword = ZenleFen.Instance.SelectedServer.Server.ServerPassword ?? string.Empty;
                var vpnProtocol = ZenleFen.Instance.SelectProtocol;
                // The config file is found by comparing each FileModel entry's numeric Id, as
                // text, with the server's string id; e.g. Id 12 matches ServerId "12". A server
                // with no file can't be connected, so another one has to be chosen.
                var vpnfile = ZenleFen.Instance.FileModel.List.FirstOrDefault(a => a.Id.ToString() == serverId)?.File;
                if (vpnfile == null)
                {
                    Tools.MessageBox("سرور خود را انتخاب نماید");
                    return;
                }

                var username = serverUsername == "" ? ZenleFen.Instance.UserName : serverUsername;
                var password = serverPassword == "" ? ZenleFen.Instance.Password : serverPassword;
                // Lowercased so the switch matches however the stored name is cased.
                vpnProtocol = vpnProtocol.ToLower();

                BaseVpnService? vpn = null;
                // Every case subscribes before calling Connect, so any state change Connect raises
                // reaches this page. ikev2, l2tp and pptp share PptpL2tpService and differ only in
                // the protocol string passed to Connect. An unknown protocol leaves vpn null and
                // nothing connects.
                switch (vpnProtocol)
                {
                    case "openvpn":
                        vpn = new OpenVpnService();
                        vpn.ConnectionStateChanged += VpnOnConnectionStateChanged;
                        vpn.Connect(vpnfile, username, password, serverName, vpnProtocol);
                        break;
                    case "cisco":
                        vpn = new OpenConnectService();
                        vpn.ConnectionStateChanged += VpnOnConnectionStateChanged;
                        vpn.Connect(vpnfile, username, password, serverName, vpnProtocol);
                        break;
                    case "v2ray":
                        vpn = new V2rayService();
                        vpn.ConnectionStateChanged += VpnOnConnectionStateChanged;
                        vpn.Connect(vpnfile, username, password, serverName, vpnProtocol);
                        break;
                    case "ikev2":
                        vpn = new PptpL2tpService();
                        vpn.ConnectionStateChanged += VpnOnConnectionStateChanged;
                        vpn.Connect(vpnfile, username, password, serverName, vpnProtocol);
                        break;
                    case "pptp":
                    case "l2tp":
                        vpn = new PptpL2tpService();
                        vpn.ConnectionStateChanged += VpnOnConnectionStateChanged;
                        vpn.Connect(vpnfile, username, password, serverName, vpnProtocol);
                        break;
                }

                // Only a newly created service replaces the one stored in ZenleFen.
                if (vpn != null)
                    ZenleFen.Instance.Vpn = vpn;

                ZenleFen.Instance.IsConnect = true;
                return;
            }

            Tools.MessageBox("سرور خود را انتخاب نماید");
        }

        /// <summary>
        /// Navigation goes through Dispatcher.InvokeAsync so it runs on the page's UI thread,
        /// whichever thread raised the event; only a connecting state navigates.
        /// </summary>
        private void VpnOnConnectionStateChanged(object? sender, ConnectionStateChangedEventArgs e)
        {
            IsConnect = e.IsConnect;
            IsConnecting = e.IsConnecting;
            if (IsConnecting)
            {
                Console.WriteLine("HERE IS CONNECTING");
                Dispatcher.InvokeAsync(() => { NavigationService.Navigate(new ConnectingPage()); });
            }
        }
    }
}

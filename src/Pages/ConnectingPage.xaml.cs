/*
 * Waits for the VPN to connect, then moves to ConnectedPage, or lets the user cancel back to
 * MainPage. The constructor subscribes to ConnectionStateChanged on ZenleFen.Instance.Vpn before
 * InitializeComponent runs, so Vpn must be non-null whenever this page is created.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Polly;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using VelvaRix.App.Services;

namespace VelvaRix.App.Pages;

public partial class ConnectingPage : Page
{
    public ConnectingPage()
    {
        var vpn = ZenleFen.Instance.Vpn;
        vpn.ConnectionStateChanged += VpnOnConnectionStateChanged;
        // Off screen the page follows no state, so a later change can't navigate from a page that
        // has no navigation service; shown again, it follows the same service once more.
        Unloaded += (sender, e) => vpn.ConnectionStateChanged -= VpnOnConnectionStateChanged;
        Loaded += (sender, e) =>
        {
            vpn.ConnectionStateChanged -= VpnOnConnectionStateChanged;
            vpn.ConnectionStateChanged += VpnOnConnectionStateChanged;
        };
        InitializeComponent();
    }

    public bool IsConnect { get; set; }
    public bool IsConnecting { get; set; }

    private void MainPage_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var sp = Application.Current.MainWindow.FindName("spMenu") as StackPanel;
            sp.Tag = "close";
        }
        catch (Exception exception)
        {
        }
    }

    private void VpnOnConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
    {
        IsConnect = e.IsConnect;
        IsConnecting = e.IsConnecting;
        // Only a true IsConnect triggers navigation; the connecting and disconnected states are
        // just recorded.
        if (IsConnect)
        {
            Console.WriteLine("HERE IS CONNECTTED");
            // Navigation is queued through the page's Dispatcher so it runs on the UI thread,
            // whichever thread raised the event.
            this.Dispatcher.InvokeAsync(
                () =>
                {
                    NavigationService.Navigate(new ConnectedPage());
                }
            );
        }
    }

    private void Disconnect_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var vpn = ZenleFen.Instance.Vpn;


            // Same cancel path as ConnectedPage, but without a timer to reset.
            if (vpn != null) vpn.Disconnect();

            ZenleFen.Instance.IsConnect = false;
            NavigationService.Navigate(new MainPage());
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception.Message);
        }
    }
}

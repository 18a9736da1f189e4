/*
 * Shows how long the connection has been up and offers a disconnect button. A one-second
 * DispatcherTimer, started in the constructor, adds a second to elapsedTime on every tick and
 * shows it as hh:mm:ss. Disconnecting stops and zeroes the counter, clears
 * ZenleFen.Instance.IsConnect and navigates to MainPage.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Polly;
using VelvaRix.App.Helpers;

namespace VelvaRix.App.Pages;

public partial class ConnectedPage : Page
{
    private readonly DispatcherTimer timer;
    private TimeSpan elapsedTime;

    public ConnectedPage()
    {
        InitializeComponent();

        timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += Timer_Tick;
        elapsedTime = TimeSpan.Zero;
        timer.Start();
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        // The time is counted in ticks rather than read from a clock. The hh format drops whole
        // days, so 25 hours shows as 01:00:00.
        elapsedTime = elapsedTime.Add(TimeSpan.FromSeconds(1));
        txtTimer.Text = elapsedTime.ToString(@"hh\:mm\:ss");
    }

    private void ResetTimer()
    {
        timer.Stop();

        elapsedTime = TimeSpan.Zero;
        txtTimer.Text = elapsedTime.ToString(@"hh\:mm\:ss");
    }


    private void MainPage_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Any exception, including a null result when spMenu is not found, is silently
            // swallowed.
            var sp = Application.Current.MainWindow.FindName("spMenu") as StackPanel;
            sp.Tag = "close";
        }
        catch (Exception exception)
        {
        }
    }

    private void Disconnect_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var vpn = ZenleFen.Instance.Vpn;


            // If Disconnect throws, the timer reset and the navigation are skipped and the message
            // only goes to the console.
            if (vpn != null) vpn.Disconnect();

            ResetTimer();
            ZenleFen.Instance.IsConnect = false;
            NavigationService.Navigate(new MainPage());
        }
        catch (Exception exception)
        {
            Console.WriteLine(exception.Message);
        }
    }
}

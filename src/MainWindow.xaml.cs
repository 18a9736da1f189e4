/*
 * Holds the page frame, which opens on LoginPage, the header with the account button btnHU and the
 * menu button, and the menu spMenu, shown while its Tag is "open". Every navigation lets
 * Tools.EnableHeader show the header off LoginPage and wire btnHU.
 */
using System.Windows;
using System.Windows.Navigation;
using VelvaRix.App.Helpers;
using VelvaRix.App.Pages;

namespace VelvaRix.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private void PageFrame_OnNavigated(object sender, NavigationEventArgs e)
    {
        Tools.EnableHeader();
    }

    private void Menu_OnClick(object sender, RoutedEventArgs e)
    {
        spMenu.Tag = spMenu.Tag as string == "open" ? "close" : "open";
    }

    private void Setting_OnClick(object sender, RoutedEventArgs e)
    {
        spMenu.Tag = "close";
        PageFrame.Navigate(new SettingPage());
    }
}

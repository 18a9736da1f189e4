/*
 * Lets the user free a slot of a full account. It lists the account's device ids (CPUID_OS-user,
 * shown as OS-user) and sends REMOVEDEVICE for the chosen one with the login Parameters. Next
 * becomes true only when the panel answers SUCCESS, and LoginPage then goes on.
 */
using System.Collections.Generic;
using System.Windows;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using VelvaRix.App.Services;

namespace VelvaRix.App.Windows;

public partial class RemoveDeviceWindow : Window
{
    private readonly ApiService _service = new ApiService();
    private string _device;

    public Dictionary<string, string> Parameters { get; set; }
    public bool Next { get; set; }

    public RemoveDeviceWindow(List<string> devices, string userName)
    {
        InitializeComponent();
        lstDevices.Title = userName;
        lstDevices.ItemsSource = devices;
    }

    private void Device_OnChecked(object sender, RoutedEventArgs e)
    {
        _device = (sender as FrameworkElement)?.Tag as string;
    }

    private async void Remove_OnClick(object sender, RoutedEventArgs e)
    {
        if (_device == null)
        {
            Tools.MessageBox("دستگاهی را برای حذف انتخاب کنید");
            return;
        }

        var result = await _service.GetAsync<ResultRemoveViewModel>("REMOVEDEVICE",
            new Dictionary<string, string>(Parameters) { { "device", _device } });
        if (result.IsSuccess && result.Response?.Status == Tools.Success)
        {
            Next = true;
            Close();
            return;
        }

        Tools.MessageBox("حذف دستگاه انجام نشد");
    }
}

/*
 * Signs the user in and enforces the per-account device limit before moving on to MainPage. Login
 * stays disabled until ZenleFen.Instance.CheckAS() is true; until then a DispatcherTimer keeps
 * calling RetryFetch at a growing interval. A click sends AUTH, then DEVICELIST. The id from
 * Tools.CurrentId is then either already listed, added through NEWDEVICE when slots remain, or the
 * user frees a slot in RemoveDeviceWindow. The finally block uses next to choose between saving
 * the credentials and navigating, or retrying and refreshing the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using VelvaRix.App.CustomControls;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using VelvaRix.App.Services;
using VelvaRix.App.Windows;

namespace VelvaRix.App.Pages;

public partial class LoginPage : INotifyPropertyChanged
{
    private readonly ApiService _service;
    private LoginViewModel _model = new();

    private bool _canLogin;
    /// <summary>
    /// These setters raise PropertyChanged only when the value changes. The XAML binds the button's
    /// Content and IsEnabled to them, since DataContext is this page.
    /// </summary>
    public bool CanLogin { get => _canLogin; set { if (_canLogin != value) { _canLogin = value; OnPropertyChanged(nameof(CanLogin)); } } }

    private string _loginButtonText;
    public string LoginButtonText { get => _loginButtonText; set { if (_loginButtonText != value) { _loginButtonText = value; OnPropertyChanged(nameof(LoginButtonText)); } } }

    // backoff config
    private System.Windows.Threading.DispatcherTimer _retryTimer;
    /// <summary>
    /// Starts at 4 s, grows 1.5 times on each failure and is capped at 30 s: 4, 6, 9, 13.5, 20.25,
    /// then 30.
    /// </summary>
    private TimeSpan _retryInterval = TimeSpan.FromSeconds(4);
    private readonly TimeSpan _retryMax = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Prevents overlapping fetches and picks which waiting label is shown.
    /// </summary>
    private bool _isFetching = false;

    public LoginPage()
    {
        InitializeComponent();
        DataContext = this;
        _service = new ApiService();
        // Saved credentials fill the boxes; a null result leaves them empty.
        var ps = Tools.GetPasswordFromRegistry();
        if (ps != null)
        {
            txtPassword.Text = ps.Password;
            txtUserName.Text = ps.UserName;
        }

        UpdateButtonState();

        // Auto-retry starts only if the data is missing when the page is built.
        if (!ZenleFen.Instance.CheckAS())
        {
            StartAutoRetry();
        }
    }

    private void UpdateButtonState()
    {
        if (ZenleFen.Instance.CheckAS())
        {
            LoginButtonText = "ورود";
            CanLogin = true;
        }
        else
        {
            // Both labels keep Login disabled; they differ only by a trailing ellipsis while a
            // fetch is running.
            LoginButtonText = _isFetching ? "در حال دریافت اطلاعات منتظر باشید..." : "در حال دریافت اطلاعات منتظر باشید";
            CanLogin = false;
        }
    }

    private void StartAutoRetry()
    {
        // The timer is created once and reused. It reads _retryInterval only at creation; after
        // that, BumpBackoff changes the timer's own Interval.
        if (_retryTimer == null) _retryTimer = new System.Windows.Threading.DispatcherTimer { Interval = _retryInterval };
        // Removing the handler before adding it stops a repeated call from subscribing twice.
        _retryTimer.Tick -= RetryTimer_Tick;
        _retryTimer.Tick += RetryTimer_Tick;
        _retryTimer.Start();

        // show "در حال دریافت..."
        _isFetching = false;
        UpdateButtonState();
    }

    private void StopAutoRetry()
    {
        if (_retryTimer == null) return;
        _retryTimer.Stop();
        _retryTimer.Tick -= RetryTimer_Tick;
    }

    private async void RetryTimer_Tick(object? sender, EventArgs e)
    {
        // The timer keeps ticking during the await below, so this flag stops a second tick from
        // starting a parallel fetch.
        if (_isFetching) return;
        _isFetching = true;
        UpdateButtonState();

        try
        {
            await ZenleFen.Instance.RetryFetch();

            // Success is judged by CheckAS after the fetch, not by RetryFetch completing.
            if (ZenleFen.Instance.CheckAS())
            {
                // successful fetch
                _retryInterval = TimeSpan.FromSeconds(4);
                StopAutoRetry();
            }
            else
            {
                // backoff
                BumpBackoff();
            }
        }
        catch
        {
            // A thrown fetch also lengthens the interval, just like an unsuccessful one.
            BumpBackoff();
        }
        finally
        {
            _isFetching = false;
            UpdateButtonState();
        }
    }

    private void BumpBackoff()
    {
        // multiply by 1.5, cap to max
        var curMs = _retryTimer.Interval.TotalMilliseconds;
        // For example, 20.25 s times 1.5 is 30.375 s, which is capped to 30 s.
        var next = Math.Min(_retryMax.TotalMilliseconds, curMs * 1.5);
        _retryTimer.Interval = TimeSpan.FromMilliseconds(next);
    }

    private async void Login_OnClick(object sender, RoutedEventArgs e)
    {
        // next decides which branch the finally block takes.
        var next = false;
        try
        {
            IsEnabled = false;

            // When the data is still missing, a click only runs one fetch and returns. The finally
            // block still runs with next false.
            if (!ZenleFen.Instance.CheckAS())
            {
                // immediate attempt by user – still allow immediate manual retry
                _isFetching = true;
                UpdateButtonState();
                await ZenleFen.Instance.RetryFetch();
                _isFetching = false;
                UpdateButtonState();
                return;
            }

            var parameters = new Dictionary<string, string>
            {
                { "user", txtUserName.Text.Trim() },
                { "pass", txtPassword.Text.Trim() }
            };
            // A failed request and a non-SUCCESS status show the same wrong-credentials message.
            // AUTHENTICATE_ERROR returns without any message.
            var result = await _service.GetAsync<LoginViewModel>("AUTH", parameters);
            if (result.IsSuccess == false)
            {
                Tools.MessageBox("نام کاربری یا رمزعبور اشتباه میباشد.");
                return;
            }

            _model = result.Response;
            if (_model.Status == "AUTHENTICATE_ERROR")
            {
                return;
            }

            if (_model.Status != "SUCCESS")
            {
                Tools.MessageBox("نام کاربری یا رمزعبور اشتباه میباشد.");
                return;
            }
            if (_model.IsExpired)
            {
                Tools.ExpiredMessageBox();
                return;
            }

            var resultDeviceList = await _service.GetAsync<RemoveDeviceViewModel>("DEVICELIST", parameters);
            // Devices is one string separated by "&&", and empty entries are dropped, so "a&&&&b"
            // gives [a, b].
            var devices = resultDeviceList.Response.Devices
                .Split(["&&"], StringSplitOptions.RemoveEmptyEntries).ToList();


            // A device already on the list passes as long as RemainDevice is not negative.
            if (devices.Any(a => a == Tools.CurrentId(parameters["user"])) && resultDeviceList.Response.RemainDevice >= 0)
            {
                next = true;
            }
            else
            {
                next = false;


                // The NEWDEVICE parameters are a copy with "device" added; resultAdd is not
                // checked. The return still runs finally, which navigates because next is true.
                if (resultDeviceList.Response.RemainDevice > 0)
                {
                    var resultAdd = await _service.GetAsync<ResultAddDeviceViewModel>("NEWDEVICE", new Dictionary<string, string>(parameters){{"device",Tools.CurrentId(parameters["user"])}});
                    next = true;
                    return;
                }

                Tools.MessageBox("تعداد اکانت ها به حد نصاب رسیده است");
                next = false;

                var removeDeviceWindow = new RemoveDeviceWindow(devices, txtUserName.Text.Trim());
                removeDeviceWindow.Parameters = parameters;
                removeDeviceWindow.ShowDialog();
                // The dialog's Next decides whether login continues after the user removes a
                // device.
                next = removeDeviceWindow.Next;
                if (next == false)
                {
                    Tools.MessageBox("مجدد تلاش کنید");
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            Tools.MessageBox(exception.Message);
        }
        finally
        {
            // The page is re-enabled on every path, including early returns and exceptions.
            IsEnabled = true;

            if (!next)
            {
                // اگر هنوز اطلاعاتی در حافظه نیست، تلاش مجدد و سناریوی خودکار را چک کن
                if (!ZenleFen.Instance.CheckAS())
                {
                    await ZenleFen.Instance.RetryFetch();
                    if (!ZenleFen.Instance.CheckAS())
                    {
                        // Auto-retry starts only if no timer was ever created; an existing timer
                        // that has stopped is not restarted here.
                        if (_retryTimer == null) StartAutoRetry();
                    }
                }

                // refresh current page so bindings update
                NavigationService?.Refresh();
            }
            else
            {
                // Stores the raw text box values, while the requests above used trimmed copies.
                ZenleFen.Instance.UserName = txtUserName.Text;
                ZenleFen.Instance.Password = txtPassword.Text;
                Tools.SavePasswordToRegistry(txtUserName.Text, txtPassword.Text);
                ZenleFen.Instance.RemainingDays = _model.RemainingDays;
                ZenleFen.Instance.Login = _model;
                NavigationService?.Navigate(new MainPage());
            }
        }
    }

    private void Login_OpenSite(object sender, RoutedEventArgs e)
    {
        var url = ZenleFen.Instance.ServerResponse?.TestAccountLink;
        // The link is opened only if it is an absolute http or https URI; otherwise the click does
        // nothing.
        if (!string.IsNullOrWhiteSpace(url)
            && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // UseShellExecute hands the URI to the shell, which opens it with the default handler.
            var psi = new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true };
            Process.Start(psi);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/*
 * Drives V2rayService, PptpL2tpService and ApiService against LocalPanel. It checks what they
 * leave behind in the per-user proxy settings, in the v2ray config file and in the panel's query
 * log. LocalPanel is a class fixture, so one listener serves every test in the class. The
 * unreachable-panel test swaps VELVARIX_API_URL only around the ApiService constructor, so it
 * relies on ApiService taking the address when it is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using VelvaRix.App.Services;
using Xunit;

namespace VelvaRix.App.Tests;

/// <summary>
/// A panel on this machine that answers every request with "{}" and keeps the queries it got, so
/// that the services' USEDPROTOCOL reports stay here.
/// </summary>
public sealed class LocalPanel : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    /// <summary>
    /// Each entry is the request's query string, unescaped, so tests can search for plain text such
    /// as "server=New York". Readers must lock the list, because the loop thread adds to it.
    /// </summary>
    public List<string> Queries { get; } = new List<string>();

    public LocalPanel()
    {
        var port = Tools.FindOpenPort();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // Set in the constructor, which xUnit runs before it builds the test class. Services built
        // afterwards send their requests here.
        Environment.SetEnvironmentVariable("VELVARIX_API_URL", $"http://127.0.0.1:{port}/api.php");
        Task.Run(() =>
        {
            while (_listener.IsListening)
            {
                var context = _listener.GetContext();
                lock (Queries) Queries.Add(Uri.UnescapeDataString(context.Request.Url.Query));
                // Every answer is an empty JSON object with status 200, whatever the action, so a
                // request counts as delivered but carries no result.
                var body = System.Text.Encoding.UTF8.GetBytes("{}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Close();
    }
}

public class VpnServiceTests : IClassFixture<LocalPanel>
{
    /// <summary>
    /// The per-user proxy key where V2rayService writes ProxyServer and ProxyEnable.
    /// </summary>
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private readonly LocalPanel _panel;

    public VpnServiceTests(LocalPanel panel)
    {
        _panel = panel;
        // Windows always has this key; Mono's registry starts without it.
        Registry.CurrentUser.CreateSubKey(InternetSettings).Close();
    }

    /// <summary>
    /// Gives null when the value is missing, as RegistryKey.GetValue does.
    /// </summary>
    private static object Proxy(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettings);
        return key.GetValue(name);
    }

    /// <summary>
    /// True when the task ends within the time. Otherwise the task is not cancelled and keeps
    /// running.
    /// </summary>
    private static async Task<bool> Within(Task task, int milliseconds)
    {
        return await Task.WhenAny(task, Task.Delay(milliseconds)) == task;
    }

    /// <summary>
    /// Connects a new PptpL2tpService as MainPage does: Connecting is Connect's own task, Connected
    /// completes once the service reports IsConnect.
    /// </summary>
    private static (PptpL2tpService Vpn, Task<bool> Connecting, Task Connected) ConnectRas(string protocol)
    {
        var vpn = new PptpL2tpService();
        var connected = new TaskCompletionSource<bool>();
        // TrySetResult, because SetResult would throw if IsConnect were reported a second time.
        vpn.ConnectionStateChanged += (sender, e) => { if (e.IsConnect) connected.TrySetResult(true); };
        // The address carries the pre-shared key after a colon; the RAS test expects the service
        // to split it into ServerIp and PreSharedKey.
        return (vpn, vpn.Connect("nl2.vpn.example:velvarix-psk", "ali", "pw", "Rotterdam", protocol), connected.Task);
    }

    private bool PanelGot(string text)
    {
        lock (_panel.Queries) return _panel.Queries.Any(q => q.Contains(text));
    }

    [Fact]
    public async Task V2ray_points_the_proxy_at_the_core_and_disconnect_ends_both()
    {
        var vpn = new V2rayService();
        var states = new List<ConnectionStateChangedEventArgs>();
        vpn.ConnectionStateChanged += (sender, e) => { lock (states) states.Add(e); };

        Assert.True(await vpn.Connect("{\"inbounds\":[{\"port\":1080},{\"port\":1081}]}", "ali", "pw", "New York", "v2ray"));

        var config = JObject.Parse(File.ReadAllText(Path.Combine(Tools.AppDirectory, "Assest", "v2ray", "config.json")));
        // The service writes the config it was given to config.json. It changes the first
        // inbound's port (the test only requires that it differ from 1080) and keeps the second as
        // given.
        var port = (int)config["inbounds"][0]["port"];
        Assert.NotEqual(1080, port);
        Assert.Equal(1081, (int)config["inbounds"][1]["port"]);
        // ProxyServer is host:port without a scheme. ProxyEnable is a DWORD, which GetValue
        // returns as an int, so it compares equal to 1.
        Assert.Equal($"127.0.0.1:{port}", Proxy("ProxyServer"));
        Assert.Equal(1, Proxy("ProxyEnable"));
        lock (states)
        {
            Assert.True(states[0].IsConnecting);
            Assert.True(states.Last().IsConnect);
        }
        // GetProcessById throws if the core has already exited, which would also fail the test.
        var core = Process.GetProcessById(vpn.ProcessId);
        Assert.False(core.HasExited);

        vpn.Disconnect();

        // Disconnect must end the core within five seconds and switch the proxy off again.
        Assert.True(core.WaitForExit(5000));
        Assert.Equal(0, Proxy("ProxyEnable"));
        // The report may arrive after Disconnect returns, so the test polls for up to five seconds
        // (50 × 100 ms).
        for (var i = 0; i < 50 && !PanelGot("ACTION=USEDPROTOCOL"); i++)
            await Task.Delay(100);
        Assert.True(PanelGot("ACTION=USEDPROTOCOL&protocol=v2ray&server=New York"));
    }

    [Theory]
    [InlineData("l2tp")]
    [InlineData("ikev2")]
    public async Task Ras_connects_and_after_disconnect_dials_again(string protocol)
    {
        // Two rounds check that Disconnect frees what the first dial holds, so a second service
        // can dial with the same server and name.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var (vpn, connecting, connected) = ConnectRas(protocol);

            // Within guards against a dial that never ends. The second await then reads Connect's
            // result, which is already known.
            Assert.True(await Within(connecting, 5000) && await connecting, $"attempt {attempt + 1} did not connect");
            // By the time Connect's task ends true, the IsConnect event must already have fired.
            Assert.True(connected.IsCompleted);
            Assert.Equal("nl2.vpn.example", vpn.ServerIp);
            Assert.Equal("velvarix-psk", vpn.PreSharedKey);
            vpn.Disconnect();
        }
    }

    [Fact]
    public async Task Cancelling_a_ras_dial_ends_it_unconnected_and_frees_the_entry()
    {
        var (vpn, connecting, connected) = ConnectRas("l2tp");
        // Disconnect comes while the dial is still in progress, so the dial must be cancelled
        // rather than completed.
        vpn.Disconnect();

        // No IsConnect event may come within 1.5 s, and Connect's own task must end false.
        Assert.False(await Within(connected, 1500));
        Assert.False(await connecting);
        // A fresh dial must then succeed, which fails if the cancelled dial left its phone-book
        // entry or its connection behind.
        var (next, nextConnecting, _) = ConnectRas("l2tp");
        Assert.True(await Within(nextConnecting, 5000) && await nextConnecting);
        next.Disconnect();
    }

    [Fact]
    public async Task V2ray_with_a_config_it_cannot_read_does_not_report_a_connection()
    {
        var vpn = new V2rayService();

        // The config is not JSON, so Connect returns false and neither state flag stays set.
        Assert.False(await vpn.Connect("not json", "ali", "pw", "New York", "v2ray"));
        Assert.False(vpn.IsConnect);
        Assert.False(vpn.IsConnecting);
    }

    [Fact]
    public async Task A_request_to_a_panel_that_does_not_answer_ends_in_an_error()
    {
        // FindOpenPort gives a port nothing listens on. The variable is restored right after the
        // constructor, so the other tests keep LocalPanel.
        var panel = Environment.GetEnvironmentVariable("VELVARIX_API_URL");
        Environment.SetEnvironmentVariable("VELVARIX_API_URL", $"http://127.0.0.1:{Tools.FindOpenPort()}/api.php");
        var api = new ApiService();
        Environment.SetEnvironmentVariable("VELVARIX_API_URL", panel);

        var request = api.GetAsync<ServerResponse>("GETAPPDETAILS&os=windows");

        // The request may retry, but it must give up within 30 seconds and end with IsSuccess
        // false rather than throwing.
        Assert.True(await Within(request, 30000), "the request was still retrying after 30 s");
        Assert.False((await request).IsSuccess);
    }
}

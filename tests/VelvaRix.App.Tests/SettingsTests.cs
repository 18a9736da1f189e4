/*
 * Checks that payloads whose fields were encrypted with the API server's Encrypt come back as
 * plain text after Json.NET deserializes them into ServerResponse and FilesViewModel. It also
 * checks that credentials saved through Tools are read back unchanged.
 */
using Newtonsoft.Json;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using Xunit;
using static VelvaRix.ApiServer.Program;

namespace VelvaRix.App.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_and_files_decrypt_their_protected_fields()
    {
        // The payload is an anonymous object serialized and parsed again, so ServerResponse is fed
        // the server's snake_case field names.
        var settings = JsonConvert.DeserializeObject<ServerResponse>(JsonConvert.SerializeObject(new
        {
            status = "SUCCESS",
            test_acc_link = Encrypt("http://panel.example/test"),
            recharge_acc_link = "not cipher text",
            freeservers = new[]
            {
                new
                {
                    serverid = "3", servername = "Frankfurt", servergroup = "gold", serverimagename = "Germany",
                    serverip = Encrypt("de.vpn.example"), serverusername = Encrypt(""), protocols = "openvpn"
                }
            }
        }));
        var files = JsonConvert.DeserializeObject<FilesViewModel>(
            $"{{\"Files\":[{{\"id\":3,\"file\":\"{Encrypt("client\ndev tun")}\"}}]}}");

        Assert.Equal("http://panel.example/test", settings.TestAccountLink);
        // A field that is not cipher text ends up null instead of keeping its raw value.
        Assert.Null(settings.RechargeAccountLink);
        var server = Assert.Single(settings.FreeServers);
        Assert.Equal("Frankfurt", server.ServerName);
        Assert.Equal("de.vpn.example", server.ServerIp);
        // An encrypted empty string decodes to an empty string, not to null.
        Assert.Equal("", server.ServerUsername);
        Assert.Equal("client\ndev tun", Assert.Single(files.List).File);
        Assert.Equal(3, files.List[0].Id);
    }

    [Fact]
    public void Saved_credentials_come_back_from_the_registry()
    {
        // The read below depends on this write, and nothing removes the stored entry afterwards.
        Tools.SavePasswordToRegistry("ali", "s3cret");

        var saved = Tools.GetPasswordFromRegistry();

        Assert.Equal("ali", saved.UserName);
        Assert.Equal("s3cret", saved.Password);
    }
}

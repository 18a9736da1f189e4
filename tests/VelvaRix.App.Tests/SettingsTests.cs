using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using VelvaRix.App.Helpers;
using VelvaRix.App.Models;
using Xunit;

namespace VelvaRix.App.Tests;

public class SettingsTests
{
    /// <summary>
    /// The panel's encryption as Tools.CryptoHandler.DecryptThis reads it: AES-128-CBC with the
    /// placeholder key and IV, base64, then the hex of that text.
    /// </summary>
    private static string Encrypt(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes("YOUR_16_CHAR_KEY");
        aes.IV = Encoding.UTF8.GetBytes("YOUR_16_CHAR_IV!");
        var bytes = Encoding.UTF8.GetBytes(plain);
        var base64 = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
        return BitConverter.ToString(Encoding.UTF8.GetBytes(base64)).Replace("-", "");
    }

    [Fact]
    public void Settings_and_files_decrypt_their_protected_fields()
    {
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
        Assert.Null(settings.RechargeAccountLink);
        var server = Assert.Single(settings.FreeServers);
        Assert.Equal("Frankfurt", server.ServerName);
        Assert.Equal("de.vpn.example", server.ServerIp);
        Assert.Equal("", server.ServerUsername);
        Assert.Equal("client\ndev tun", Assert.Single(files.List).File);
        Assert.Equal(3, files.List[0].Id);
    }

    [Fact]
    public void Saved_credentials_come_back_from_the_registry()
    {
        Tools.SavePasswordToRegistry("ali", "s3cret");

        var saved = Tools.GetPasswordFromRegistry();

        Assert.Equal("ali", saved.UserName);
        Assert.Equal("s3cret", saved.Passsowrd);
    }
}

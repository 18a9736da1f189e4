/*
 * Stand-in for the panel's HTTP API server, which can't be had here. It listens on 127.0.0.1 (port
 * from the first argument, 8085 by default) and answers GET /api.php?APIKEY=…&ACTION=…&… with JSON,
 * always with HTTP 200, for the actions the program sends. Accounts, servers, their files and the
 * links come from data.json beside it; the fields that the program's models decrypt go out
 * encrypted as Tools.CryptoHandler.DecryptThis reads them. Registered devices live in memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace VelvaRix.ApiServer;

public class Account
{
    public string Password { get; set; }
    public string Group { get; set; }
    public DateTime Expiry { get; set; }
    public int DeviceLimit { get; set; }
    public List<string> Devices { get; set; } = new List<string>();
}

public class Server
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Group { get; set; }
    public string Country { get; set; }
    public string Address { get; set; }
    public string Signal { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Protocol { get; set; }
    public string IpName { get; set; }
    public string File { get; set; }
}

public class PanelData
{
    public Dictionary<string, string> Links { get; set; }
    public Dictionary<string, Account> Accounts { get; set; }
    public List<Server> Servers { get; set; }
}

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
        var data = JsonConvert.DeserializeObject<PanelData>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Panel stand-in at http://127.0.0.1:{port}/api.php");

        while (true)
        {
            var context = listener.GetContext();
            var query = context.Request.QueryString;
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Answer(data, query)));
            Console.WriteLine($"{query["ACTION"]} {query["user"]}");
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static object Answer(PanelData data, NameValueCollection query)
    {
        switch (query["ACTION"])
        {
            case "GETAPPDETAILS":
                var details = data.Links.ToDictionary(link => link.Key, link => (object)Encrypt(link.Value));
                details["status"] = "SUCCESS";
                details["freeservers"] = data.Servers.Select(server => new
                {
                    serverid = server.Id.ToString(),
                    servername = server.Name,
                    servergroup = server.Group,
                    serverimagename = server.Country,
                    serverip = Encrypt(server.Address),
                    serversignal = server.Signal,
                    serverusername = Encrypt(server.Username ?? ""),
                    serverpassword = Encrypt(server.Password ?? ""),
                    protocols = server.Protocol,
                    server_ip_name = Encrypt(server.IpName)
                });
                return details;
            case "GETFILEDETAILS":
                return new { Files = data.Servers.Select(server => new { id = server.Id, file = Encrypt(server.File) }) };
            case "USEDPROTOCOL":
                Console.WriteLine($"used {query["protocol"]} on {query["server"]}");
                return new { STATUS = "SUCCESS" };
        }

        if (!data.Accounts.TryGetValue(query["user"] ?? "", out var account) || account.Password != query["pass"])
            return Error("Wrong user name or password.");

        var device = query["device"];
        switch (query["ACTION"])
        {
            case "AUTH":
                return new
                {
                    STATUS = "SUCCESS",
                    group_name = account.Group,
                    exp_date = account.Expiry.ToString("yyyy-MM-dd"),
                    exp_time = new DateTimeOffset(account.Expiry).ToUnixTimeSeconds(),
                    remain_days = Math.Max(0, (account.Expiry.Date - DateTime.Today).Days),
                    remain_device = account.DeviceLimit - account.Devices.Count,
                    devices = account.DeviceLimit.ToString(),
                    isExpired = account.Expiry < DateTime.Now
                };
            case "DEVICELIST":
                return new
                {
                    STATUS = "SUCCESS",
                    ListDevice = string.Join("&&", account.Devices),
                    remain_device = account.DeviceLimit - account.Devices.Count
                };
            case "NEWDEVICE":
                if (string.IsNullOrEmpty(device) || account.Devices.Count >= account.DeviceLimit)
                    return Error("No device slot is left.");
                if (!account.Devices.Contains(device))
                    account.Devices.Add(device);
                return new { STATUS = "SUCCESS", RemainDevice = account.DeviceLimit - account.Devices.Count };
            case "REMOVEDEVICE":
                return account.Devices.Remove(device) ? new { STATUS = "SUCCESS" } : Error("No such device.");
        }
        return Error("Unknown action.");
    }

    private static object Error(string text)
    {
        return new { STATUS = "ERROR", ERRORTEXT = text };
    }

    /// <summary>
    /// AES-128-CBC with PKCS7 padding, the program's placeholder key and IV, base64, then the hex
    /// of that text.
    /// </summary>
    public static string Encrypt(string plain)
    {
        using (var aes = Aes.Create())
        {
            aes.Key = Encoding.UTF8.GetBytes("YOUR_16_CHAR_KEY");
            aes.IV = Encoding.UTF8.GetBytes("YOUR_16_CHAR_IV!");
            var bytes = Encoding.UTF8.GetBytes(plain);
            var base64 = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length));
            return BitConverter.ToString(Encoding.UTF8.GetBytes(base64)).Replace("-", "");
        }
    }
}

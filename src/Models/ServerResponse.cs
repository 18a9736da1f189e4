/*
 * Serves as the Newtonsoft.Json targets for the backend's settings response and for its file list.
 * Properties bound to sensitive fields pass each incoming value through
 * Tools.CryptoHandler.DecryptThis in their setters, so deserialization stores decrypted text and
 * the getters return it as is; all other properties keep the JSON value unchanged. Any assignment
 * from code also decrypts, so these setters must only ever receive encrypted text. ServerResponse
 * nests the dialog, ads, update, blocked-app and free-server sections, while FilesViewModel
 * carries the per-server config files that MainPage matches by id.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using VelvaRix.App.Helpers;

namespace VelvaRix.App.Models;

/// <summary>
/// Marker attribute that carries no data.
/// </summary>
public class ChangeValueAttribute : Attribute
{
    public ChangeValueAttribute()
    {
    }
}

/// <summary>
/// One server's config file; MainPage compares Id, as text, with FreeServer.ServerId when it
/// connects.
/// </summary>
public class FileViewModel
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("file")]
    public string File
    {
        get => _file;
        // Decrypts on assignment, so File holds decrypted content, and setting an already
        // decrypted value would decrypt it a second time.
        set => _file = Tools.CryptoHandler.DecryptThis(value);
    }

    private string _file;
}

/// <summary>
/// Wraps the "Files" array; List stays null when that key is absent from the JSON.
/// </summary>
public class FilesViewModel
{
    [JsonProperty("Files")]
    public List<FileViewModel> List { get; set; }
}

/// <summary>
/// Root settings object. Most flags and numbers arrive as strings and are kept as strings; only
/// DefaultProtocol and the nested sections are typed.
/// </summary>
public class ServerResponse
{
    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("masterusername")]
    public string MasterUsername
    {
        get => _masterUsername;
        // Uses the same decrypt-on-set pattern as FileViewModel.File, and the other encrypted
        // fields below do the same.
        set => _masterUsername = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("masterpassword")]
    public string MasterPassword
    {
        get => _masterPassword;
        set => _masterPassword = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("login")]
    public string Login { get; set; }

    [JsonProperty("minrandom")]
    public string MinRandom { get; set; }

    [JsonProperty("maxrandom")]
    public string MaxRandom { get; set; }

    [JsonProperty("defaultfirstdns")]
    public string DefaultFirstDns { get; set; }

    [JsonProperty("defaultseconddns")]
    public string DefaultSecondDns { get; set; }

    [JsonProperty("popupstatus")]
    public string PopupStatus { get; set; }

    [JsonProperty("defaultprotocol")]
    public ProtocolType DefaultProtocol { get; set; }

    [JsonProperty("telegram_support_id")]
    public string TelegramSupportId
    {
        get => _telegramSupportId;
        set => _telegramSupportId = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("telegram_channel_id")]
    public string TelegramChannelId
    {
        get => _telegramChannelId;
        set => _telegramChannelId = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("buy_acc_link")]
    public string BuyAccountLink
    {
        get => _buyAccountLink;
        set => _buyAccountLink = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("recharge_acc_link")]
    public string RechargeAccountLink
    {
        get => _rechargeAccountLink;
        // Read by UserPage's recharge action, which treats a blank value or "-1" as no link.
        set => _rechargeAccountLink = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("instagram_link")]
    public string InstagramLink
    {
        get => _instagramLink;
        set => _instagramLink = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("test_acc_link")]
    public string TestAccountLink
    {
        get => _testAccountLink;
        set => _testAccountLink = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("customdialogstatus")]
    public CustomDialogStatus DialogStatus { get; set; }

    [JsonProperty("customeadsdetails")]
    public CustomAdsDetails AdsDetails { get; set; }

    [JsonProperty("admobdetails")]
    public AdMobDetails AdMobSettings { get; set; }

    [JsonProperty("updatedetails")]
    public UpdateDetails UpdateInfo { get; set; }

    [JsonProperty("windowsupdatedetails")]
    public WindowsUpdateDetails WindowsUpdateDetails { get; set; }

    [JsonProperty("blockedapp")]
    public List<BlockedApp> BlockedApps { get; set; }

    [JsonProperty("freeservers")]
    public List<FreeServer> FreeServers { get; set; }

    [JsonProperty("freeaccount")]
    public string FreeAccount { get; set; }

    [JsonProperty("server_guid")]
    public string ServerGuid { get; set; }

    /// <summary>
    /// These fields hold decrypted values, and only the matching property setters assign them.
    /// </summary>
    private string _masterUsername;
    private string _masterPassword;
    private string _telegramSupportId;
    private string _telegramChannelId;
    private string _buyAccountLink;
    private string _rechargeAccountLink;
    private string _instagramLink;
    private string _testAccountLink;
}

/// <summary>
/// Maps the nested "customdialogstatus" object; its own status property reuses that same key inside
/// it.
/// </summary>
public class CustomDialogStatus
{
    [JsonProperty("customdialogstatus")]
    public string DialogStatus { get; set; }

    [JsonProperty("customdialogid")]
    public string DialogId { get; set; }

    [JsonProperty("customdialogtitle")]
    public string DialogTitle { get; set; }

    [JsonProperty("customdialogdescription")]
    public string DialogDescription { get; set; }

    [JsonProperty("customdialogbuttontext")]
    public string ButtonText { get; set; }

    [JsonProperty("customdialogbuttonlink")]
    public string ButtonLink { get; set; }

    [JsonProperty("customdialogtime")]
    public string DialogTime { get; set; }

    [JsonProperty("customdialogstarttime")]
    public string StartTime { get; set; }

    [JsonProperty("customdialogusesteps")]
    public string UseSteps { get; set; }

    [JsonProperty("forceshowcustomdialog")]
    public string ForceShowDialog { get; set; }
}

public class WindowsUpdateDetails
{
    [JsonProperty("updateVersion")]
    public string UpdateVersion { get; set; }

    [JsonProperty("updateTitle")]
    public string UpdateTitle { get; set; }

    [JsonProperty("updateDescription")]
    public string UpdateDescription { get; set; }

    [JsonProperty("updateSize")]
    public string UpdateSize { get; set; }

    [JsonProperty("updateLink")]
    public string UpdateLink { get; set; }

    [JsonProperty("forcedUpdate")]
    public string ForcedUpdate { get; set; }
}

public class CustomAdsDetails
{
    [JsonProperty("onlyiran")]
    public string OnlyIran { get; set; }

    [JsonProperty("customadsstatus")]
    public string AdsStatus { get; set; }
}

public class AdMobDetails
{
    [JsonProperty("showadmobiniran")]
    public string ShowAdMobInIran { get; set; }

    [JsonProperty("admobstatus")]
    public string AdMobStatus { get; set; }
}

public class UpdateDetails
{
    [JsonProperty("updateversion")]
    public string UpdateVersion { get; set; }

    [JsonProperty("updatetitle")]
    public string UpdateTitle { get; set; }
}

public class BlockedApp
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("app")]
    public string AppPackage { get; set; }
}

/// <summary>
/// Describes one selectable server. Only ServerIp, ServerUsername, ServerPassword and ServerIpName
/// are decrypted on assignment, while id, name, group, image, signal and protocols stay exactly as
/// sent.
/// </summary>
public class FreeServer
{
    [JsonProperty("serverid")]
    public string ServerId
    {
        get => _serverId;
        set => _serverId = value;
    }

    /// <summary>
    /// ServerName may be null; MainPage passes it unchanged to the VPN service's Connect.
    /// </summary>
    [JsonProperty("servername")]
    public string? ServerName
    {
        get => _serverName;
        set => _serverName = value;
    }

    [JsonProperty("servergroup")]
    public string ServerGroup
    {
        get => _serverGroup;
        set => _serverGroup = value;
    }

    [JsonProperty("serverimagename")]
    public string ServerImageName
    {
        get => _serverImageName;
        set => _serverImageName = value;
    }

    [JsonProperty("serverip")]
    public string ServerIp
    {
        get => _serverIp;
        set => _serverIp = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("serversignal")]
    public string ServerSignal
    {
        get => _serverSignal;
        set => _serverSignal = value;
    }

    [JsonProperty("serverusername")]
    public string ServerUsername
    {
        get => _serverUsername;
        // If the decrypted username or password is empty or null, MainPage falls back to the
        // account's own credentials.
        set => _serverUsername = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("serverpassword")]
    public string ServerPassword
    {
        get => _serverPassword;
        set => _serverPassword = Tools.CryptoHandler.DecryptThis(value);
    }

    [JsonProperty("protocols")]
    public string Protocols
    {
        // Kept as one raw string, with no splitting or decoding done here.
        get => _protocols;
        set => _protocols = value;
    }

    [JsonProperty("server_ip_name")]
    public string ServerIpName
    {
        get => _serverIpName;
        // Decrypted on assignment like ServerIp.
        set => _serverIpName = Tools.CryptoHandler.DecryptThis(value);
    }

    private string _serverId;
    private string? _serverName;
    private string _serverGroup;
    private string _serverImageName;
    private string _serverIp;
    private string _serverSignal;
    private string _serverUsername;
    private string _serverPassword;
    private string _protocols;
    private string _serverIpName;
}

/// <summary>
/// Plain username and password pair; neither setter decrypts anything.
/// </summary>
public class UserAndPassword
{
    public string UserName { get; set; }
    public string Password { get; set; }
}

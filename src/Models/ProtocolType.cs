/*
 * Lists the supported tunnel protocols with fixed values 0 and 1.
 */
using Newtonsoft.Json;

namespace VelvaRix.App.Models
{
    public enum ProtocolType
    {
        [JsonProperty("OpenVPN")]
        OpenVpn = 0,
        [JsonProperty("V2ray")]
        V2Ray = 1,
    }
}

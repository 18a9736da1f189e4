/*
 * JSON shapes for device removal: the device list with the remaining count, a status-only removal
 * result, and an add result.
 */
using System;
using Newtonsoft.Json;
namespace VelvaRix.App.Models
{
    [Serializable]
    public class RemoveDeviceViewModel
    {
        [JsonProperty("STATUS")]
        public string Status { get; set; }
        [JsonProperty("ListDevice")]
        public string Devices { get; set; }
        [JsonProperty("remain_device")]
        public int RemainDevice { get; set; }
    }


    public class ResultRemoveViewModel
    {
        [JsonProperty("STATUS")]
        public string Status { get; set; }
    }

    public class ResultAddDeviceViewModel
    {
        /// <summary>
        /// Has no JsonProperty attributes, so Newtonsoft binds JSON keys to these names as they
        /// are, ignoring case.
        /// </summary>
        public string STATUS { get; set; }
        public int RemainDevice { get; set; }
    }
}

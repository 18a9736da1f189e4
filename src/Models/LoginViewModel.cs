/*
 * Maps the login API's JSON reply to properties through Newtonsoft attributes. The reply's time
 * fields are converted from Unix timestamps, and the "Full" properties join each time with its
 * date text for display. ZenleFen.InitializeProtocols uses GroupName to filter protocols.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace VelvaRix.App.Models
{
	public class LoginViewModel
	{
		[JsonProperty("STATUS")]
		public string Status { get; set; }
        [JsonProperty("ERRORTEXT")]
        public string ErrorText { get; set; } = string.Empty;
        [JsonProperty("this_date")]
		public DateTime ThisDate { get; set; }
		/// <summary>
		/// UnixDateTimeConverter reads a count of seconds since 1970-01-01 UTC, so 0 becomes
		/// 1970-01-01 00:00:00.
		/// </summary>
		[JsonProperty("this_time")]
		[JsonConverter(typeof(UnixDateTimeConverter))]
		public DateTime ThisTime { get; set; }
		[JsonProperty("user_id")]
		public int UserId { get; set; }
		[JsonProperty("creation_date")]
		public string CreationDate { get; set; }
		[JsonProperty("creation_time")]
		[JsonConverter(typeof(UnixDateTimeConverter))]
		public DateTime CreationTime { get; set; }
		/// <summary>
		/// Puts the converted time first and the date text after it, joined by a space.
		/// </summary>
		public string CreateFull => $"{CreationTime} {CreationDate}";

		[JsonProperty("first_login_date")]
		public string FirstLoginDate { get; set; }

		[JsonProperty("first_login_time")]
		[JsonConverter(typeof(UnixDateTimeConverter))]
        public DateTime FirstLoginTime { get; set; }
		public string FirstFull => $"{FirstLoginTime} {FirstLoginDate}";
		[JsonProperty("exp_date")]
		public string ExpirationDate { get; set; }

		[JsonProperty("exp_time")]
		[JsonConverter(typeof(UnixDateTimeConverter))]
		public DateTime ExpirationTime { get; set; }
		public string ExpireFull => $"{ExpirationTime} {ExpirationDate}";
		[JsonProperty("exp_length_time")]
		public long ExpirationLengthTime { get; set; }
		[JsonProperty("credit")]
		public string Credit { get; set; }
		[JsonProperty("group_id")]
		public int GroupId { get; set; }
		[JsonProperty("group_name")]
        public string GroupName { get; set; }
		[JsonProperty("remain_days")]
        public int RemainingDays { get; set; }
		[JsonProperty("remain_time")]
		public long RemainingTime { get; set; }
		[JsonProperty("remain_device")]
		public int RemainingDevices { get; set; }
		[JsonProperty("devices")]
        public string Devices { get; set; }
		/// <summary>
		/// The server's own expiry flag, kept separate from RemainingDays.
		/// </summary>
		[JsonProperty("isExpired")]
        public bool IsExpired { get; set; }
	}
}

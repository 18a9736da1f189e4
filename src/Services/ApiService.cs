/*
 * Sends HTTP GET calls to a JSON API whose base URL comes from the VELVARIX_API_URL environment
 * variable or a built-in default. GetAsync places the key and the action ahead of the escaped
 * parameters in the query string and sends the request through a Polly retry policy. It then
 * deserializes the response body into T and wraps it in a ResponseModel. Any failure, whether from
 * the network or from a non-success status once retries run out, comes back as a ResponseModel
 * error rather than an exception.
 */
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using VelvaRix.App.Helpers;
using VelvaRix.App.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace VelvaRix.App.Services
{
    public class ApiService
    {
        AsyncRetryPolicy<HttpResponseMessage> retryPolicy;
        private readonly HttpClient _client = new HttpClient();
        string baseUrl = Environment.GetEnvironmentVariable("VELVARIX_API_URL") ?? "https://api.vpn-panel.example/api.php";

        string privateKey = "YOUR_API_KEY";


        public string PublicMessage;
                            
        private int count = 1;
        public ApiService()
        {
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _client.DefaultRequestHeaders.AcceptCharset.Add(new StringWithQualityHeaderValue("UTF-8"));

            // Up to 3 retries, 5 seconds apart, on network exceptions or non-success status codes,
            // so at most 4 requests; each failed response is disposed before the next try.
            retryPolicy = Policy.Handle<HttpRequestException>()
                .OrResult<HttpResponseMessage>(r => !r.IsSuccessStatusCode)
                .WaitAndRetryAsync(3, i => TimeSpan.FromSeconds(5), (outcome, delay) => outcome.Result?.Dispose());

        }
        public void UpdatePM()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {

            });
        }
        string GetUrl(string query,string action)
        {
            // With no parameters the URL ends at ACTION; otherwise the pairs follow, so action "x"
            // with {a: "1"} gives ...?APIKEY=...&ACTION=x&a=1.
            return query != "" ? $@"{baseUrl}?APIKEY={privateKey}&ACTION={action}&{query}" : $@"{baseUrl}?APIKEY={privateKey}&ACTION={action}";
        }
        public async Task<ResponseModel<T>> GetAsync<T>(string action, Dictionary<string, string> parameters = null) where T : class
        {
            try
            {
                string queryString = string.Empty;
                string url = string.Empty;

                if (parameters != null)
                {
                    // Keys and values are escaped, but the action is inserted into the URL as
                    // given.
                    queryString = string.Join("&", parameters.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}"));
                }
                url = GetUrl(queryString, action);

                var response = await retryPolicy.ExecuteAsync(async () =>
                {
                    return await _client.GetAsync(url);

                });

                // If the retries run out on a bad status, this throws, and the catch below turns
                // it into the error result.
                response.EnsureSuccessStatusCode();

                if (!response.IsSuccessStatusCode)
                {
                    return ResponseModel<T>.Error("مشکلی در دریافت/ارسال اطلاعات پیش اماده است");

                }
                else
                {
                    PublicMessage = "";
                    UpdatePM();
                    return ResponseModel<T>.Ok(JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync()));
                }

            }
            catch (Exception error)
            {
                return ResponseModel<T>.Error("مشکلی در دریافت/ارسال اطلاعات پیش اماده است");
            }
        }
    }
}

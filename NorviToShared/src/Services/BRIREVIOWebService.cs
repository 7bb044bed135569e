/*
 * Fetches app version info with a GET to /api/version-info under the base URL from
 * NORVITO_API_URL, or a built-in default when that is unset, and deserializes the body into
 * AppVersionInfo. A single static HttpClient serves every call.
 */
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace NorviTo.Shared.Services
{
    public class BRIREVIOWebService
    {
        private static HttpClient _httpClient = new HttpClient();

        public static async Task<AppVersionInfo> GetAppVersionInfo()
        {
            try
            {
                var brirevioRequestUrl = string.Format("{0}/api/version-info", Environment.GetEnvironmentVariable("NORVITO_API_URL") ?? "http://api.webservice.example");
                var response = await _httpClient.GetAsync(new Uri(brirevioRequestUrl)).ConfigureAwait(false);
                // The body is read whatever the status code; any exception reaches the caller,
                // since the catch rethrows it unchanged.
                var responseString = await (response.Content.ReadAsStringAsync().ConfigureAwait(false));
                return JsonConvert.DeserializeObject<AppVersionInfo>(responseString);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}

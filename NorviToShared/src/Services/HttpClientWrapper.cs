/*
 * Sends form-encoded POSTs and plain GETs to the NorviTo API, each built from a path joined to a
 * base address and passed through SendAsync. One static HttpClient, shared by every instance,
 * carries all requests. SendAsync turns a 3xx status into a NorviTo redirect exception and a
 * timeout into a NorviTo timeout exception. Any other failing status becomes an
 * HttpRequestException, so callers such as the price update screen can tell a hotspot redirect
 * apart from other failures.
 */
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;

namespace NorviTo.Shared.Services
{
    /// <summary>
    /// Makes the HTTP calls to the NorviTo API. The string calls return the body of the answer as
    /// it came; the update and add calls return the number in the body (zero when refused).
    /// </summary>
    public class HttpClientWrapper : IHttpClient
    {
        // Redirects are not followed, so a Wifi hotspot asking for a login is reported as a
        // NorviToHttpRedirectException instead of being read as API data.
        private static HttpClient _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        /// <summary>
        /// Fixed by the constructor and readable through IsUsingFakeWebService.
        /// </summary>
        private bool _isUsingFakeWebService;
        public bool IsUsingFakeWebService
        {
            get { return _isUsingFakeWebService; }
        }

        public HttpClientWrapper(bool isUsingFakeWebService)
        {
            _isUsingFakeWebService = isUsingFakeWebService;
        }

        /// <summary>
        /// The API address comes from the NORVITO_API_URL setting, read on each call.
        /// </summary>
        private static string ApiUrl(string path)
        {
            // When the variable is unset, a fixed default base is used. Base and path are joined
            // as they are, so "/api/stations" follows the base directly with no slash added.
            return string.Format("{0}{1}", Environment.GetEnvironmentVariable("NORVITO_API_URL") ?? "http://api.webservice.example", path);
        }

        public async Task<string> Login(string username, string password)
        {
            // The credentials go as the form fields "username" and "password"; the answer body
            // comes back unparsed.
            return await PostAsync("/api/login", new Dictionary<string, string> { { "username", username }, { "password", password } });
        }

        public async Task<string> Register(string username, string emailAddress, string password)
        {
            return await PostAsync("/api/register", new Dictionary<string, string> { { "username", username }, { "email", emailAddress }, { "password", password } });
        }

        public async Task<string> GetStations()
        {
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, ApiUrl("/api/stations")));
        }

        public async Task<int> UpdateStation(int memberId, string sessionToken, int stationId, decimal newStationPrice)
        {
            // Invariant formatting sends a price of 12.3 as "12.3" even where the device culture
            // writes "12,3".
            var fields = new Dictionary<string, string>
            {
                { "memberId", memberId.ToString(CultureInfo.InvariantCulture) },
                { "sessionToken", sessionToken },
                { "stationId", stationId.ToString(CultureInfo.InvariantCulture) },
                { "price", newStationPrice.ToString(CultureInfo.InvariantCulture) }
            };
            // The body must be a whole number in invariant form; text or a decimal makes int.Parse
            // throw FormatException.
            return int.Parse(await PostAsync("/api/stations/price", fields), CultureInfo.InvariantCulture);
        }

        public async Task<string> GetPriceThresholds()
        {
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, ApiUrl("/api/price-thresholds")));
        }

        public async Task<string> GetDeletedStations()
        {
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, ApiUrl("/api/stations/deleted")));
        }

        public async Task<int> AddStation(int memberId, string sessionToken, Station newStation)
        {
            var fields = new Dictionary<string, string>
            {
                { "memberId", memberId.ToString(CultureInfo.InvariantCulture) },
                { "sessionToken", sessionToken },
                { "name", newStation.Name },
                { "road", newStation.Road },
                { "postCode", newStation.PostCode },
                { "carriageway", newStation.Carriageway },
                { "latitude", newStation.Latitude.ToString(CultureInfo.InvariantCulture) },
                { "longitude", newStation.Longitude.ToString(CultureInfo.InvariantCulture) },
                { "price", newStation.Price.ToString(CultureInfo.InvariantCulture) }
            };
            // Parsed the same way as UpdateStation: a body of "42" gives 42.
            return int.Parse(await PostAsync("/api/stations/add", fields), CultureInfo.InvariantCulture);
        }

        private async Task<string> PostAsync(string path, Dictionary<string, string> fields)
        {
            // FormUrlEncodedContent sends the fields as application/x-www-form-urlencoded,
            // escaping each name and value.
            return await SendAsync(new HttpRequestMessage(HttpMethod.Post, ApiUrl(path)) { Content = new FormUrlEncodedContent(fields) });
        }

        /// <summary>
        /// Sends the request and returns the body. A 3xx answer throws NorviToHttpRedirectException,
        /// a timeout NorviToHttpTimeoutException and any other failing status HttpRequestException.
        /// </summary>
        private async Task<string> SendAsync(HttpRequestMessage request)
        {
            HttpResponseMessage response;
            try
            {
                // ConfigureAwait(false) lets the rest of this method run off the caller's context;
                // nothing below touches the UI.
                response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Only a cancellation caused by a TimeoutException is translated; any other
                // TaskCanceledException passes through unchanged.
                throw new NorviToHttpTimeoutException("The request to the NorviTo webservice timed out", request.RequestUri.ToString(), ex);
            }

            // Disposes the response on every exit, including the redirect and status throws.
            using (response)
            {
                int statusCode = (int)response.StatusCode;
                if (statusCode >= 300 && statusCode < 400)
                {
                    // For example, on a 302 from a hotspot login page, the Location header (or
                    // null if absent) and the requested address go into the exception.
                    throw new NorviToHttpRedirectException(response.Headers.Location?.ToString(), request.RequestUri);
                }

                // Any remaining status outside 200-299, such as 404 or 500, throws
                // HttpRequestException here.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }
}

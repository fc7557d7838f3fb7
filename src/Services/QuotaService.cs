/*
 * Fetches the user's quota usage and plan name from the auth service with a bearer token. The
 * result is cached for ten seconds per token, and QuotaChanged is raised after each successful
 * fetch, reset or manual set. Callers read PercentUsed and PlanName after RefreshAsync. It returns
 * true on a cache hit or a successful fetch.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace JalriVex.NormiumAutoCAD.Services
{
    public class QuotaService
    {
        private readonly HttpClient _httpClient;
        private readonly PluginSettings _settings;
        private int _percentUsed;
        private string _planName = "free";
        private DateTime _lastFetchTime = DateTime.MinValue;
        private string? _lastToken;
        private readonly TimeSpan _cacheDuration = TimeSpan.FromSeconds(10);

        public int PercentUsed => _percentUsed;
        public string PlanName => _planName;

        public event EventHandler QuotaChanged;

        public QuotaService(PluginSettings settings, HttpClient httpClient)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        public async Task<bool> RefreshAsync(string accessToken)
        {
            // An empty token resets to the free plan at zero percent and reports false.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                _percentUsed = 0;
                _planName = "free";
                QuotaChanged?.Invoke(this, EventArgs.Empty);
                return false;
            }

            // The cache serves only the token it was fetched with; a different token fetches anew.
            if (accessToken == _lastToken && DateTime.UtcNow - _lastFetchTime < _cacheDuration)
                return true;

            // Without an auth base URL there is nowhere to ask, so the values reset the same way.
            if (!_settings.IsAuthConfigured)
            {
                _percentUsed = 0;
                _planName = "free";
                QuotaChanged?.Invoke(this, EventArgs.Empty);
                return false;
            }

            // Trailing slashes are trimmed so the path joins with exactly one slash.
            var url = _settings.AuthApiBaseUrl.TrimEnd('/') + "/user/quota";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                var response = await _httpClient.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();

                // Unauthorized and other failures return false, keep the previous values and raise
                // no event. The cache stamp is not updated, so the next call retries.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    PluginLogger.Log($"QuotaService.RefreshAsync unauthorized: {(int)response.StatusCode} {responseBody}");
                    return false;
                }

                if (!response.IsSuccessStatusCode)
                {
                    PluginLogger.Log($"QuotaService.RefreshAsync failed: {(int)response.StatusCode} {responseBody}");
                    return false;
                }

                var json = JObject.Parse(responseBody);
                // Missing fields fall back to 0 and "free", while a value that cannot convert
                // throws and lands in the catch below.
                _percentUsed = json["percent_used"]?.Value<int>() ?? 0;
                _planName = json["plan_name"]?.Value<string>() ?? "free";
                // Time and token are stored only on success, which is what arms the cache check
                // above.
                _lastFetchTime = DateTime.UtcNow;
                _lastToken = accessToken;
                QuotaChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("QuotaService.RefreshAsync", ex);
                return false;
            }
        }

        public void SetPercentage(int percent)
        {
            // Clamps to the range 0 to 100: 150 becomes 100 and -5 becomes 0.
            _percentUsed = Math.Max(0, Math.Min(100, percent));
            QuotaChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

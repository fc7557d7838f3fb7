/*
 * Talks to the sign-in server over the given HttpClient and keeps the sign-in in _tokens, which
 * every public member reads. Login, refresh and logout all post through PostAsync, which turns any
 * answer or failure into a status, a parsed body and a message. A success goes on to SaveTokens,
 * and a sign-out goes through ClearTokens. The token file is read at construction and again
 * whenever SetTokenFileDirectory moves it, and each read replaces whatever sign-in was in memory.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace JalriVex.NormiumAutoCAD.Services
{
    /// <summary>
    /// Signs the user in against AuthApiBaseUrl and keeps the access token, refresh token and email
    /// in auth_tokens.json, so a sign-in survives a restart. Authenticated is raised whenever the
    /// signed-in state changes.
    /// </summary>
    public class AuthService
    {
        private const string NotConfiguredError = "Сервер авторизации не настроен.";
        private const string ConnectionError = "Не удалось подключиться к серверу. Проверьте подключение к интернету.";

        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        private readonly PluginSettings _settings;
        private readonly HttpClient _httpClient;
        private string _tokenFilePath;
        /// <summary>
        /// Null means signed out; each save replaces it whole.
        /// </summary>
        private TokenData? _tokens;

        public event EventHandler? Authenticated;

        public AuthService(PluginSettings settings, HttpClient httpClient)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _tokenFilePath = AppDataPaths.TokensPath;
            LoadTokens();
        }

        /// <summary>
        /// Checks only that an access token is held; its expiry is not known here, so a stale token
        /// still counts until a refresh is refused.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(_tokens?.AccessToken);

        public string? UserEmail => _tokens?.Email;

        /// <summary>
        /// Keeps the tokens in the given folder's auth_tokens.json and restores a sign-in saved there.
        /// </summary>
        public void SetTokenFileDirectory(string directory)
        {
            _tokenFilePath = Path.Combine(directory, "auth_tokens.json");
            // A folder with no token file leaves the user signed out in memory, and Authenticated
            // is not raised for that change.
            LoadTokens();
        }

        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && EmailPattern.IsMatch(email.Trim());
        }

        public async Task<(bool success, string? error)> LoginAsync(string email, string password)
        {
            if (!_settings.IsAuthConfigured) return (false, NotConfiguredError);

            var (status, json, error) = await PostAsync("/auth/login", new { email, password }, "Неверный email или пароль.");
            // Only status 200 with a JSON object body signs in; any other 2xx answer gives false
            // with a null error.
            if (status != 200 || json == null) return (false, error);

            SaveTokens(json);
            // Raised after SaveTokens, so handlers already see the new IsAuthenticated and
            // UserEmail.
            Authenticated?.Invoke(this, EventArgs.Empty);
            return (true, null);
        }

        public async Task<(bool success, string? error)> RegisterAsync(string email, string password)
        {
            if (!_settings.IsAuthConfigured) return (false, NotConfiguredError);

            var (status, _, error) = await PostAsync("/auth/register", new { email, password }, "Не удалось создать аккаунт.");
            // Registering does not sign in or store tokens; any 2xx status counts as done.
            return status >= 200 && status < 300 ? (true, null) : (false, error);
        }

        public Task<string?> GetAccessTokenAsync()
        {
            // Hands back the stored token unchecked; refreshing is left to
            // RefreshAccessTokenAsync.
            return Task.FromResult(_tokens?.AccessToken);
        }

        /// <summary>
        /// Swaps in new tokens. A refused refresh signs the user out; a network failure keeps the
        /// sign-in. Either way false comes back.
        /// </summary>
        public async Task<bool> RefreshAccessTokenAsync()
        {
            var refreshToken = _tokens?.RefreshToken;
            if (string.IsNullOrEmpty(refreshToken) || !_settings.IsAuthConfigured) return false;

            var (status, json, _) = await PostAsync("/auth/refresh", new { refresh_token = refreshToken }, string.Empty);
            if (status == 200 && json != null)
            {
                SaveTokens(json);
                return true;
            }

            // Status 0 comes only from PostAsync's catch, so a network failure keeps the tokens.
            // Any answer that is not a 200 with a JSON object, such as a 401, signs the user out
            // and raises Authenticated.
            if (status != 0)
            {
                PluginLogger.Log($"AuthService.RefreshAccessTokenAsync refused: {status}");
                ClearTokens();
            }
            return false;
        }

        public async Task LogoutAsync()
        {
            var refreshToken = _tokens?.RefreshToken;
            // The server is told only when there is a refresh token and a configured server. Its
            // answer is ignored, so a failed call still signs the user out locally.
            if (!string.IsNullOrEmpty(refreshToken) && _settings.IsAuthConfigured)
                await PostAsync("/auth/logout", new { refresh_token = refreshToken }, string.Empty);

            ClearTokens();
        }

        /// <summary>
        /// Posts JSON and returns the HTTP status (0 when the server was not reached), the parsed
        /// body of a success, and otherwise the server's message or the fallback.
        /// </summary>
        private async Task<(int status, JObject? json, string? error)> PostAsync(string path, object body, string fallbackError)
        {
            try
            {
                using var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync(_settings.AuthApiBaseUrlNormalized + path, content);
                var responseBody = await response.Content.ReadAsStringAsync();
                JObject? json = null;
                // A body that is not a JSON object leaves json null, so a plain-text or empty
                // answer still yields its status.
                try { json = JObject.Parse(responseBody); } catch (JsonException) { }

                if (response.IsSuccessStatusCode)
                    return ((int)response.StatusCode, json, null);

                PluginLogger.Log($"AuthService {path} failed: {(int)response.StatusCode} {responseBody}");
                var message = json?["message"]?.Value<string>();
                return ((int)response.StatusCode, null, string.IsNullOrWhiteSpace(message) ? fallbackError : message);
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("AuthService " + path, ex);
                return (0, null, ConnectionError);
            }
        }

        private void LoadTokens()
        {
            try
            {
                // A missing file means signed out; an unreadable or malformed one is logged and
                // also treated as signed out.
                _tokens = File.Exists(_tokenFilePath)
                    ? JsonConvert.DeserializeObject<TokenData>(File.ReadAllText(_tokenFilePath))
                    : null;
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("AuthService.LoadTokens", ex);
                _tokens = null;
            }
        }

        private void SaveTokens(JObject json)
        {
            var tokens = json.ToObject<TokenData>() ?? new TokenData();
            // A refresh answer may leave out the email, which then stays as it was.
            tokens.Email ??= _tokens?.Email;
            _tokens = tokens;
            try
            {
                // A failed write is only logged: the new tokens hold for this session but are lost
                // on a restart.
                File.WriteAllText(_tokenFilePath, JsonConvert.SerializeObject(tokens, Formatting.Indented));
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("AuthService.SaveTokens", ex);
            }
        }

        private void ClearTokens()
        {
            _tokens = null;
            try
            {
                // A missing file is not an error for File.Delete. A failure leaves the old file
                // behind, and the next LoadTokens restores it.
                File.Delete(_tokenFilePath);
            }
            catch (Exception ex)
            {
                PluginLogger.LogException("AuthService.ClearTokens", ex);
            }
            // Raised even when nobody was signed in, so each ClearTokens call raises it once.
            Authenticated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The names match both the server's answer and the saved file, so one type reads the
        /// answer and writes auth_tokens.json.
        /// </summary>
        private class TokenData
        {
            [JsonProperty("access_token")]
            public string? AccessToken { get; set; }

            [JsonProperty("refresh_token")]
            public string? RefreshToken { get; set; }

            [JsonProperty("email")]
            public string? Email { get; set; }
        }
    }
}

/*
 * Small client for the account service. LoginAsync posts the credentials and device details and
 * keeps the returned bearer token; GetAccountAsync checks a saved token by fetching the account.
 * Both set the Authorization header on the single HttpClient the instance owns, so later requests
 * on that instance carry whichever token was set last.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ConverterWin3.Models;

namespace ConverterWin3.Services;

public class AuthService
{
    private readonly HttpClient _http;
    private string _token = "";

    /// <summary>
    /// Trailing slashes are trimmed and request paths begin with a slash, so requests resolve from
    /// the host root. A request that takes longer than 15 seconds fails with an exception.
    /// </summary>
    public AuthService(string apiBase = "https://api.accounts.example")
    {
        _http = new HttpClient();
        _http.BaseAddress = new Uri(apiBase.TrimEnd('/'));
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<AccountInfo?> LoginAsync(string email, string password)
    {
        var req = new
        {
            email,
            password,
            device_name = Environment.MachineName,
            device_type = "desktop",
            platform = "Windows"
        };
        var json = JsonSerializer.Serialize(req, JsonOptions.SnakeCase);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var resp = await _http.PostAsync("/v1/auth/login", content);
        var body = await resp.Content.ReadAsStringAsync();

        if (!resp.IsSuccessStatusCode)
        {
            // The exception thrown inside this try is not a JsonException, so it passes straight
            // through. The catch only turns an unparseable error body into the generic message,
            // for example Login failed (HTTP 500).
            try
            {
                var err = JsonSerializer.Deserialize<ApiError>(body, JsonOptions.SnakeCase);
                throw new Exception(err?.Error?.Message ?? $"Login failed (HTTP {(int)resp.StatusCode})");
            }
            catch (JsonException)
            {
                throw new Exception($"Login failed (HTTP {(int)resp.StatusCode})");
            }
        }

        var session = JsonSerializer.Deserialize<SessionResponse>(body, JsonOptions.SnakeCase)!;
        _token = session.Token ?? "";
        // Removing the header first stops a second call from adding another Authorization value.
        _http.DefaultRequestHeaders.Remove("Authorization");
        _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {_token}");
        return session.Account;
    }

    /// <summary>
    /// Returns null for any non-success status, but network errors, timeouts and malformed JSON
    /// still throw. It reads the account from the same wrapper shape as a login response and leaves
    /// Token unchanged.
    /// </summary>
    public async Task<AccountInfo?> GetAccountAsync(string token)
    {
        _http.DefaultRequestHeaders.Remove("Authorization");
        _http.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
        var resp = await _http.GetAsync("/v1/account");
        if (!resp.IsSuccessStatusCode) return null;
        var body = await resp.Content.ReadAsStringAsync();
        var session = JsonSerializer.Deserialize<SessionResponse>(body, JsonOptions.SnakeCase);
        return session?.Account;
    }

    public bool IsAuthenticated => !string.IsNullOrEmpty(_token);
    public string Token => _token;

    private class SessionResponse
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }

        [JsonPropertyName("account")]
        public AccountInfo? Account { get; set; }
    }

    private class ApiError
    {
        [JsonPropertyName("error")]
        public ErrorDetail? Error { get; set; }
    }

    private class ErrorDetail
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}

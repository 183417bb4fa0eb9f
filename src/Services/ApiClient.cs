using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace PosDesk.Services;

/// <summary>Wraps BackOffice API — handles the JWT and transparently refreshes it once.</summary>
public sealed class ApiClient
{
    public const string ProductionBaseUrl = "https://api.posdesk.example/api/";
    public const string Lang = "ar";

    private readonly HttpClient _http;
    private string? _accessToken;
    private string? _refreshToken;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private DateTime _accessExpiresUtc = DateTime.MaxValue;

    public ApiClient(string baseUrl = ProductionBaseUrl)
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli
        };
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = TimeSpan.FromSeconds(120)
        };
    }

    public bool HasSession => _refreshToken != null;
    public event Action<string?>? RefreshTokenChanged;

    /// <summary>Seed a previously-issued refresh token (e.g. from the DPAPI store).</summary>
    public void RestoreSession(string refreshToken)
    {
        _accessToken = null;
        _refreshToken = refreshToken;
        // MinValue makes the first authenticated call refresh before sending, since no access
        // token is held.
        _accessExpiresUtc = DateTime.MinValue; // force an initial refresh
    }

    public async Task SignInAsync(string userName, string password)
    {
        // Clear any previous session so the login call and a failed login never carry stale
        // tokens.
        _accessToken = _refreshToken = null;

        var res = await SendRawAsync(() => Json(HttpMethod.Post, "Authentication/Login",
            new { UserName = userName, Password = password }), auth: false);

        if (res.Success != 1 || res.Data is null)
            throw new ApiException(Friendly(res.Message, "اسم المستخدم أو كلمة المرور غير صحيحة"));

        ApplyTokens(res.Data.ToObject<TokenData>());
    }

    /// <summary>
    /// End the session and revoke the refresh token server-side.
    /// Best effort: the local state is cleared even if the call fails.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (_refreshToken is null)
            return;

        // Failures are swallowed so the local session is always cleared below.
        try
        {
            await SendRawAsync(() => Json(HttpMethod.Post, "Authentication/Logout",
                new { RefreshToken = _refreshToken }), auth: true);
        }
        catch
        {
        }

        _accessToken = _refreshToken = null;
        RefreshTokenChanged?.Invoke(null);
    }

    public Task<ApiResponse> GetAsync(string url) =>
        SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url));

    public Task<ApiResponse> PostAsync(string url, object? body) =>
        SendAsync(() => Json(HttpMethod.Post, url, body ?? new { }));

    /// <summary>Like PostAsync but returns the raw response without unwrapping (for datatable queries).</summary>
    public Task<ApiResponse> PostRawAsync(string url, object? body) =>
        SendRawAsync(() => Json(HttpMethod.Post, url, body ?? new { }), auth: true);

    public Task<ApiResponse> GetRawAsync(string url) =>
        SendRawAsync(() => new HttpRequestMessage(HttpMethod.Get, url), auth: true);

    /// <summary>
    /// POST to a *Create endpoint using multipart/form-data with a single
    /// "NewRecord" field that carries the JSON-serialized model.
    /// Returns the generated record Id on success.
    /// </summary>
    public Task<ApiResponse> PostNewRecordAsync(string url, object record)
    {
        var json = JsonConvert.SerializeObject(record, JsonOptions.Settings);
        // The request is rebuilt by the factory on retry because an HttpRequestMessage cannot be
        // sent twice; the JSON is serialized once outside it.
        return SendAsync(() =>
        {
            var form = new MultipartFormDataContent
            {
                { new StringContent(json, Encoding.UTF8, "application/json"), "NewRecord" }
            };
            return new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        });
    }

    /// <summary>Download raw bytes (e.g. exported PDF/Excel).</summary>
    public async Task<byte[]> DownloadAsync(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // The bearer token is attached only for URLs on the API host, relative ones resolved
        // against it, so exported files hosted elsewhere never receive it.
        if (_accessToken is not null && Uri.TryCreate(_http.BaseAddress, url, out var abs)
            && abs.Host == _http.BaseAddress!.Host)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        }
        using var res = await _http.SendAsync(req);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsByteArrayAsync();
    }

    // ---- internals ----------------------------------------------------------

    private async Task<ApiResponse> SendAsync(Func<HttpRequestMessage> create)
    {
        var res = await SendRawAsync(create, auth: true);
        if (res.Success != 1)
            throw new ApiException(Friendly(res.Message, "تعذّر تنفيذ العملية"));
        return res;
    }

    private async Task<ApiResponse> SendRawAsync(Func<HttpRequestMessage> create, bool auth = true)
    {
        // Refresh proactively 60 seconds before expiry so a request does not go out with a token
        // that lapses in flight; the seconds go on the clock, not the expiry, so RestoreSession's
        // MinValue compares without overflow and refreshes.
        if (auth && _refreshToken is not null && DateTime.UtcNow.AddSeconds(60) >= _accessExpiresUtc)
            await RefreshAsync(_accessToken);

        // Capture the token actually sent, so a 401 refresh can tell whether someone else already
        // replaced it.
        var tokenUsed = _accessToken;

        HttpResponseMessage res;
        try
        {
            res = await SendOnceAsync(create, auth);

            // Retry at most once after a successful refresh; a second 401 falls through to
            // SessionExpiredException below.
            if (auth && res.StatusCode == HttpStatusCode.Unauthorized && _refreshToken is not null
                && await RefreshAsync(tokenUsed))
            {
                res.Dispose();
                res = await SendOnceAsync(create, auth);
            }
        }
        catch (TaskCanceledException)
        {
            throw new NetworkException("انتهت مهلة الاتصال بالسيرفر، تحقق من الإنترنت وحاول مرة أخرى");
        }
        catch (HttpRequestException)
        {
            throw new NetworkException("لا يوجد اتصال بالسيرفر، تحقق من الإنترنت");
        }

        // Gateway errors carry a proxy page rather than an API body, so they are reported as a
        // network problem instead of being parsed.
        var transient = res.StatusCode is HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
        if (transient)
        {
            res.Dispose();
            throw new NetworkException("السيرفر غير متاح حالياً، تحقق من الاتصال");
        }

        using (res)
        {
            var text = await res.Content.ReadAsStringAsync();

            // Reached only when the retry also failed or no refresh was possible.
            if (res.StatusCode == HttpStatusCode.Unauthorized && auth)
                throw new SessionExpiredException();

            try
            {
                var parsed = JsonConvert.DeserializeObject<ApiResponse>(text);
                if (parsed is not null)
                {
                    parsed.HttpStatus = (int)res.StatusCode;
                    return parsed;
                }
            }
            catch (JsonException) { }

            // Body was empty, not JSON, or JSON null; build a failure response so callers always
            // get an ApiResponse.
            return new ApiResponse
            {
                HttpStatus = (int)res.StatusCode,
                Success = 0,
                Message = res.StatusCode is HttpStatusCode.TooManyRequests
                    ? "محاولات كثيرة، انتظر قليلاً ثم حاول مرة أخرى"
                    : $"خطأ من السيرفر ({(int)res.StatusCode})"
            };
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(Func<HttpRequestMessage> create, bool auth)
    {
        using var req = create();
        if (auth && _accessToken is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        return await _http.SendAsync(req);
    }

    private async Task<bool> RefreshAsync(string? expired)
    {
        await _refreshLock.WaitAsync();
        try
        {
            // Another caller already refreshed while this one waited on the lock, so the token it
            // saw has changed; reuse the new one instead of spending the refresh token twice.
            if (_accessToken != expired && _accessToken is not null) return true;
            if (_refreshToken is null) return false;

            using var res = await SendOnceAsync(
                () => Json(HttpMethod.Post, "Authentication/Refresh", new { RefreshToken = _refreshToken }), false);

            var body = JsonConvert.DeserializeObject<ApiResponse>(await res.Content.ReadAsStringAsync());
            if (res.IsSuccessStatusCode && body?.Success == 1 && body.Data is not null)
            {
                ApplyTokens(body.Data.ToObject<TokenData>());
                return true;
            }

            // A server or gateway error is no rejection, so it keeps the token for a later call, as
            // network or parse failures do.
            if ((int)res.StatusCode >= 500) return false;

            // The server rejected the refresh token, so the session is gone; listeners are told to
            // drop the stored token.
            _refreshToken = null;
            RefreshTokenChanged?.Invoke(null);
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return false;
        }
        finally { _refreshLock.Release(); }
    }

    private void ApplyTokens(TokenData? t)
    {
        _accessToken = t?.AccessToken;
        _refreshToken = t?.RefreshToken;

        // Without an expiry from the server, assume 14 minutes so the 60 second early refresh
        // still applies.
        _accessExpiresUtc = t?.AccessTokenExpiresAtUtc?.ToUniversalTime()
            ?? DateTime.UtcNow.AddMinutes(14);

        RefreshTokenChanged?.Invoke(_refreshToken);
    }

    private static HttpRequestMessage Json(HttpMethod method, string url, object body) =>
        new(method, url) { Content = new StringContent(JsonConvert.SerializeObject(body, JsonOptions.Settings), Encoding.UTF8, "application/json") };

    /// <summary>The server sends "English / عربي" — keep just the Arabic part.</summary>
    public static string Friendly(string? message, string fallback)
    {
        if (string.IsNullOrWhiteSpace(message)) return fallback;
        // Split on the first " / " only, so a slash inside the Arabic part stays intact; if the
        // second half has no Arabic letters the whole message is kept.
        var parts = message.Split(" / ", 2);
        return parts.Length == 2 && ContainsArabic(parts[1]) ? parts[1].Trim() : message.Trim();
    }

    /// <summary>
    /// Basic Arabic block U+0600 to U+06FF.
    /// </summary>
    private static bool ContainsArabic(string s) => s.Any(c => c is >= '\u0600' and <= '\u06FF');
}

public sealed class SessionExpiredException : Exception
{
    public SessionExpiredException() : base("انتهت الجلسة، سجّل الدخول مرة أخرى") { }
}

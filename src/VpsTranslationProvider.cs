/*
 * Sends one translation request to a configured HTTPS service and turns its JSON reply or error
 * code into a TranslationResult or an exception with a user-facing message. It checks the input,
 * then the base URL, then the credential, then the language codes. It then takes the v2 route with
 * a session token and fingerprint, or the v1 route with the configured credential. Network
 * failures, timeouts, bad statuses and malformed bodies each become a fixed message, while
 * cancellation by the caller propagates.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TgTranslateDemo;

public sealed class VpsTranslationProvider : IAsyncTranslationProvider, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly TranslationApiSettings _settings;

    public VpsTranslationProvider(TranslationApiSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        _httpClient = handler is null ? new() : new HttpClient(handler);
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    public Task<TranslationResult> TranslateAsync(
        string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken = default)
        => TranslateAsync(text, sourceLanguage, targetLanguage, _settings.UpstreamEngine, cancellationToken);

    public async Task<TranslationResult> TranslateAsync(
        string text, string sourceLanguage, string targetLanguage, string upstreamEngine, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text)) return TranslationResult.Unsupported;
        // Same-language requests echo the text back without checking any setting.
        if (sourceLanguage != Languages.AutoDetected && sourceLanguage == targetLanguage)
            return new TranslationResult(text, true);

        // Trailing slashes are trimmed so the route appended below joins with exactly one slash.
        var baseUrl = (_settings.VpsBaseUrl ?? string.Empty).TrimEnd('/');
        // 翻译源（明文发送）必须是 https；http / 带 userinfo / querystring / 异常地址一律拒绝
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(baseUri.Host)
            || !string.IsNullOrEmpty(baseUri.UserInfo)
            || !string.IsNullOrEmpty(baseUri.Query)
            || !string.IsNullOrEmpty(baseUri.Fragment))
            throw new InvalidOperationException("翻译服务地址必须是有效的 HTTPS 地址。");
        var token = (_settings.VpsApiToken ?? string.Empty).Trim();
        if (token.Length == 0)
            throw new InvalidOperationException("发布包未配置 VPS 访问凭据。");
        // These limits keep the value usable as a single Bearer token in the header.
        if (token.Length > 4096 || token.Any(char.IsWhiteSpace) || token.Any(char.IsControl))
            throw new InvalidOperationException("VPS 访问凭据格式无效。");

        // Normalize yields only google or deepl, and the matching code table converts each
        // language. An auto-detected source is sent as the AutoDetected value itself.
        var engine = TranslationEngines.Normalize(upstreamEngine);
        var useGoogle = engine == TranslationEngines.Google;
        var useDeepL = engine == TranslationEngines.DeepL;
        var sourceCode = sourceLanguage == Languages.AutoDetected
            ? Languages.AutoDetected
            : useGoogle
                ? Languages.ToGoogleCode(sourceLanguage)
                : useDeepL
                    ? Languages.ToDeepLCode(sourceLanguage)
                    : Languages.ToNiutransCode(sourceLanguage);
        var targetCode = useGoogle
            ? Languages.ToGoogleCode(targetLanguage)
            : useDeepL
                ? Languages.ToDeepLCode(targetLanguage)
                : Languages.ToNiutransCode(targetLanguage);
        // An empty code means the engine lacks that language. This is reported with the same
        // localized message the settings view uses.
        if (string.IsNullOrWhiteSpace(sourceCode) || string.IsNullOrWhiteSpace(targetCode))
            throw new InvalidOperationException(UiLocalization.Get("Workspace_InvalidLanguages"));
        // 仅 v2 登录会话携带访问令牌；缺省仍走 v1（兼容旧会话）
        var accessToken = (_settings.VpsAccessToken ?? string.Empty).Trim();
        var useV2 = accessToken.Length > 0;
        // With a session token, the request goes to /v2/translate carrying that token and a
        // fingerprint header. Otherwise it goes to /translate with the configured credential.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}{(useV2 ? "/v2/translate" : "/translate")}");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Bearer", useV2 ? accessToken : token);
        if (useV2)
            request.Headers.Add("X-Machine-Fingerprint", LoginWindow.GetMachineFingerprint());
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = JsonContent.Create(new { text, source = sourceCode, target = targetCode, engine });

        HttpResponseMessage response;
        try
        {
            // HttpClient's 30-second timeout surfaces as OperationCanceledException while the
            // caller's token is not cancelled, and that case is reported as a timeout. A real
            // cancellation passes through.
            response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new HttpRequestException("翻译服务请求超时。");
        }
        catch (HttpRequestException)
        {
            // 不向用户暴露底层原因，也不把失败类型固定成任一协议/网络因素
            throw new HttpRequestException("无法连接翻译服务。");
        }

        // The response is disposed on every path below, including the error and parse branches.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw await CreateRequestErrorAsync(response, cancellationToken);

            try
            {
                var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
                // A successful reply must contain a string translation property. Its value is
                // trimmed and must not be blank.
                if (!document.RootElement.TryGetProperty("translation", out var translationElement)
                    || translationElement.ValueKind != JsonValueKind.String)
                    throw new InvalidOperationException("翻译服务返回格式无效。");
                var translation = translationElement.GetString()?.Trim();
                if (string.IsNullOrWhiteSpace(translation))
                    throw new InvalidOperationException("翻译服务返回了空译文。");
                return new TranslationResult(translation, true);
            }
            catch (JsonException)
            {
                // Malformed JSON gets the same message as a missing or non-string property.
                throw new InvalidOperationException("翻译服务返回格式无效。");
            }
        }
    }

    /// <summary>
    /// Builds the exception for a non-success reply without throwing it, so the caller throws it.
    /// The body is read best-effort for a string error property, and any read or parse failure
    /// leaves that property null.
    /// </summary>
    private static async Task<HttpRequestException> CreateRequestErrorAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        string? error = null;
        try
        {
            var stream = await response.Content.ReadAsStreamAsync(ct);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var errorElement)
                && errorElement.ValueKind == JsonValueKind.String)
            {
                error = errorElement.GetString();
            }
        }
        catch (Exception ex) when (
            ex is JsonException or IOException or NotSupportedException)
        {
        }

        // Known codes get fixed messages, and a missing or unknown code falls back to the status.
        // For example, a 503 with no body produces the HTTP 503 message.
        var message = error switch
        {
            "unauthorized" => "VPS 访问凭据无效，请检查客户端发布配置。",
            "provider_not_configured" => "Google翻译尚未在服务端配置 ApiKey，请联系管理员。",
            "provider_authentication_failed" => "Google翻译 ApiKey 无效或已失效，请联系管理员。",
            "provider_balance_insufficient" => "Google翻译字符余额不足，请充值后再试。",
            "provider_rate_limited" => "Google翻译请求过于频繁，请稍后重试。",
            "rate_limited" => "翻译请求过于频繁，请稍后重试。",
            "busy" => "翻译服务正忙，请稍后重试。",
            "unsupported_language" => "当前引擎不支持所选语言，请重新选择。",
            "translation_provider_unavailable" => "暂时无法连接上游翻译服务，请稍后重试。",
            "invalid_provider_response" => "上游翻译服务返回了无效响应。",
            "translation_provider_rejected" => "上游翻译服务拒绝了请求，请稍后重试。",
            _ => $"翻译服务返回 HTTP {(int)response.StatusCode}，请检查服务状态或稍后重试。",
        };
        return new HttpRequestException(
            message,
            null,
            response.StatusCode);
    }

    /// <summary>
    /// Also disposes any handler passed to the constructor, since the HttpClient owns it.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}

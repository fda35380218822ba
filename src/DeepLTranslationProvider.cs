/*
 * Sends one text to the DeepL v2 translate endpoint and returns the first translation. Before
 * calling, it checks the input, then the API key, then the base URL, then the language codes.
 * Blank text yields TranslationResult.Unsupported, and an identical non-auto source and target
 * echo the text back, both before any setting is checked. Configuration and language problems
 * throw InvalidOperationException, and a non-success status throws HttpRequestException carrying
 * the status code.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Net;

namespace TgTranslateDemo;

public sealed class DeepLTranslationProvider : IAsyncTranslationProvider, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly TranslationApiSettings _settings;

    public DeepLTranslationProvider(TranslationApiSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        // With a supplied handler, the HttpClient owns it, so Dispose also disposes that handler.
        _httpClient = handler is null ? new() : new HttpClient(handler);
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task<TranslationResult> TranslateAsync(
        string text,
        string sourceLanguage,
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text)) return TranslationResult.Unsupported;
        if (sourceLanguage != Languages.AutoDetected && sourceLanguage == targetLanguage)
            return new TranslationResult(text, true);
        if (string.IsNullOrWhiteSpace(_settings.ApiKey))
            throw new InvalidOperationException("请先填写 DeepL API key。");
        // Only the two hosts listed are accepted. Trimming lets a configured URL end in slashes,
        // and the /v2/translate path is then appended exactly once.
        var baseUrl = _settings.BaseUrl.TrimEnd('/');
        if (baseUrl is not ("https://api-free.deepl.com" or "https://api.deepl.com"))
            throw new InvalidOperationException("DeepL API 地址必须是 https://api-free.deepl.com 或 https://api.deepl.com。");
        var targetCode = Languages.ToDeepLCode(targetLanguage);
        if (string.IsNullOrWhiteSpace(targetCode))
            throw new InvalidOperationException($"不支持的目标语言：{targetLanguage}。");
        // An auto-detected source is sent as a null source_lang, which leaves detection to the
        // service. Any other source must map to a DeepL code.
        var sourceCode = sourceLanguage == Languages.AutoDetected ? null : Languages.ToDeepLCode(sourceLanguage);
        if (sourceLanguage != Languages.AutoDetected && string.IsNullOrWhiteSpace(sourceCode))
            throw new InvalidOperationException($"不支持的源语言：{sourceLanguage}。");

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v2/translate");
        request.Headers.Add("Authorization", $"DeepL-Auth-Key {_settings.ApiKey}");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Content = JsonContent.Create(new { text = new[] { text }, target_lang = targetCode, source_lang = sourceCode });
        // Completing on headers lets the status be checked before the body is read.
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"DeepL API 返回 HTTP {(int)response.StatusCode}。请检查 API key、Free/Pro 类型和额度。",
                null,
                response.StatusCode);
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // Only the first element of translations is used because exactly one text was sent. The
        // result is trimmed, and a blank one is rejected.
        var translation = document.RootElement
            .GetProperty("translations")[0]
            .GetProperty("text")
            .GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(translation)) throw new InvalidOperationException("DeepL API 返回了空译文。");
        return new TranslationResult(translation, true);
    }

    public void Dispose() => _httpClient.Dispose();
}

/*
 * Checks the DeepL provider against a recording HTTP handler: the request it builds, the answer it
 * returns, and refusals that happen before anything is sent.
 */
using System.Net;
using System.Net.Http;

namespace TgTranslateDemo.Tests;

public class DeepLTranslationProviderTests
{
    /// <summary>
    /// Defaults to the free DeepL host with a non-blank key.
    /// </summary>
    private static TranslationApiSettings Settings(string key = "secret", string baseUrl = "https://api-free.deepl.com/")
        => new(baseUrl, key, string.Empty);

    [Fact]
    public async Task SendsTheTextToDeepLAndReturnsItsTranslation()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, """{"translations":[{"text":" Hallo "}]}""");
        using var provider = new DeepLTranslationProvider(Settings(), handler);

        var result = await provider.TranslateAsync("hello", "English", "German");

        // The reply text " Hallo " comes back trimmed.
        Assert.Equal(new TranslationResult("Hallo", true), result);
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal("https://api-free.deepl.com/v2/translate", request.RequestUri!.ToString());
        Assert.Equal("DeepL-Auth-Key secret", request.Headers.GetValues("Authorization").Single());
        // English and German become EN and DE, and the text goes as a one-item array.
        Assert.Equal("""{"text":["hello"],"target_lang":"DE","source_lang":"EN"}""", body);
    }

    [Fact]
    public async Task RefusesWithoutKeyOtherHostOrUnknownLanguageAndReportsHttpErrors()
    {
        var handler = new RecordingHandler(HttpStatusCode.Forbidden, "{}");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DeepLTranslationProvider(Settings(key: " "), handler).TranslateAsync("hi", "English", "German"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DeepLTranslationProvider(Settings(baseUrl: "https://deepl.example"), handler).TranslateAsync("hi", "English", "German"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new DeepLTranslationProvider(Settings(), handler).TranslateAsync("hi", "English", "google:ug"));
        // No request was recorded, so each refusal happened before sending.
        Assert.Empty(handler.Requests);

        // Auto-detection is accepted as a source, so this request is sent, and the 403 surfaces as
        // an HttpRequestException carrying that status.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => new DeepLTranslationProvider(Settings(), handler).TranslateAsync("hi", Languages.AutoDetected, "German"));
        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
    }
}

/*
 * Declares an asynchronous contract for translating a text from a source language into a target
 * language, with optional cancellation, yielding a TranslationResult.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TgTranslateDemo;

public interface IAsyncTranslationProvider
{
    Task<TranslationResult> TranslateAsync(
        string text,
        string sourceLanguage,
        string targetLanguage,
        CancellationToken cancellationToken = default);
}

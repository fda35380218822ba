using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TgTranslateDemo
{
    /// <summary>
    /// Unsupported is a shared instance with no text; a null Text alone does not mark a result as
    /// unsupported.
    /// </summary>
    public sealed record TranslationResult(string? Text, bool IsSupported)
    {
        public static TranslationResult Unsupported { get; } = new(null, false);
    }
    /// <summary>
    /// Defaults here are also what System.Text.Json fills in for properties missing from an older
    /// saved file.
    /// </summary>
    public sealed record TranslationApiSettings(
        string BaseUrl,
        string ApiKey,
        string Model,
        bool EnableHistoryTranslation = false,
        bool EnableOutgoingTranslation = false,
        string IncomingTargetLanguage = "Chinese",
        string OutgoingSourceLanguage = "auto-detected",
        string OutgoingTargetLanguage = "English",
        bool? UseDeepL = null,
        string VpsBaseUrl = "https://translate.example/relay-api",
        string VpsApiToken = "",
        string VpsAccessToken = "",
        bool UseVps = true,
        string UpstreamEngine = "google",
        bool? EnableIncomingTranslation = null,
        bool BlockChineseOutgoing = true,
        bool ShowOutgoingOriginal = false,
        string? IgnoredSenderNames = "");

    /// <summary>
    /// Translates through the provider that the effective settings pick: the relay when UseVps is
    /// on, else DeepL directly when UseDeepL is on.
    /// </summary>
    internal sealed class TranslationService
    {
        private const string ServiceUninitialized = "翻译服务尚未初始化，请重新打开翻译设置。";
        private readonly System.Net.Http.HttpMessageHandler? _deepLHandler;

        public TranslationService(System.Net.Http.HttpMessageHandler? deepLHandler = null) => _deepLHandler = deepLHandler;

        public static EffectiveChatTranslationSettings Effective(TranslationApiSettings account, ChatTranslationPreferences? chat)
        {
            var preferences = chat is { UseGlobalSettings: false } ? chat : null;
            return new EffectiveChatTranslationSettings(
                preferences?.UseDeepL ?? account.UseDeepL ?? false,
                preferences?.UseVps ?? account.UseVps,
                preferences?.EnableHistoryTranslation ?? account.EnableHistoryTranslation,
                preferences?.EnableOutgoingTranslation ?? account.EnableOutgoingTranslation,
                preferences?.IncomingTargetLanguage ?? account.IncomingTargetLanguage,
                preferences?.OutgoingSourceLanguage ?? account.OutgoingSourceLanguage,
                preferences?.OutgoingTargetLanguage ?? account.OutgoingTargetLanguage,
                preferences?.UpstreamEngine ?? account.UpstreamEngine,
                // As in ChatTranslationSettingsView.LoadSettings: the chat's history flag comes
                // before the account's own incoming flag.
                preferences?.EnableIncomingTranslation
                    ?? preferences?.EnableHistoryTranslation
                    ?? account.EnableIncomingTranslation
                    ?? account.EnableHistoryTranslation,
                preferences?.ShowOutgoingOriginal ?? account.ShowOutgoingOriginal,
                account.BlockChineseOutgoing,
                account.IgnoredSenderNames ?? string.Empty);
        }

        public async Task<string> TranslateTextAsync(
            TranslationApiSettings settings,
            EffectiveChatTranslationSettings effective,
            VpsTranslationProvider? vps,
            string text,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken = default)
        {
            if (ProviderProblem(settings, effective, vps) is { } problem) throw new InvalidOperationException(problem);
            TranslationResult result;
            if (effective.UseVps)
            {
                result = await vps!.TranslateAsync(text, sourceLanguage, targetLanguage, effective.UpstreamEngine, cancellationToken);
            }
            else
            {
                using var deepL = new DeepLTranslationProvider(settings, _deepLHandler);
                result = await deepL.TranslateAsync(text, sourceLanguage, targetLanguage, cancellationToken);
            }
            return result.Text ?? throw new InvalidOperationException("翻译服务返回了空译文。");
        }

        private static string? ProviderProblem(TranslationApiSettings settings, EffectiveChatTranslationSettings effective, VpsTranslationProvider? vps)
            => effective.UseVps ? (vps is null ? ServiceUninitialized : null)
             : effective.UseDeepL ? (string.IsNullOrWhiteSpace(settings.ApiKey) ? "请先填写并保存 DeepL 翻译配置。" : null)
             : ServiceUninitialized;
    }

    public sealed class TranslationApiSettingsStore
    {
        private readonly string _settingsPath;

        public TranslationApiSettingsStore(string? settingsPath = null)
        {
            _settingsPath = settingsPath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalsaTec",
                "translation.bin");
        }

        public TranslationApiSettings? Load()
        {
            // A missing file, undecryptable bytes or bad JSON all yield null, so callers handle
            // every unreadable case the same way.
            if (!File.Exists(_settingsPath)) return null;
            try
            {
                var protectedBytes = File.ReadAllBytes(_settingsPath);
                // CurrentUser scope ties the file to this Windows account; another user or machine
                // gets a CryptographicException and therefore null.
                var datagram = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var loaded = JsonSerializer.Deserialize<TranslationApiSettings>(datagram);
                // Re-applies defaults after loading because a stored null or blank value overrides
                // the constructor defaults.
                return loaded is null ? null : loaded with
                {
                    VpsBaseUrl = string.IsNullOrWhiteSpace(loaded.VpsBaseUrl)
                        ? "https://translate.example/relay-api" : loaded.VpsBaseUrl,
                    VpsApiToken = loaded.VpsApiToken ?? string.Empty,
                    VpsAccessToken = loaded.VpsAccessToken ?? string.Empty,
                    UpstreamEngine = TranslationEngines.Normalize(loaded.UpstreamEngine),
                };
            }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
                                        or JsonException
                                        or IOException
                                        or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void Save(TranslationApiSettings settings)
        {
            // Creates the ZalsaTec folder on first save; File.WriteAllBytes does not create
            // missing directories.
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            var json = JsonSerializer.SerializeToUtf8Bytes(settings);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(json, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // Overwrites the whole file in one call, replacing any previously stored settings.
            File.WriteAllBytes(_settingsPath, protectedBytes);
        }
    }
}

/*
 * Turns translation requests from hosted chat pages into text to show or to send. TranslateAsync
 * first checks the request against the account's current open chat. It then merges the account
 * settings with the chat's own preferences through Effective, checks that the request's kind is
 * switched on and that the languages are valid, and looks in the cache before it calls
 * TranslateTextAsync. After the await it checks again that the tab is still open and the chat has
 * not changed, and only then returns the text. TranslationApiSettingsStore keeps the account
 * settings as JSON encrypted with Windows DPAPI for the current user.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TgTranslateDemo
{
    public sealed record TranslationResult(string? Text, bool IsSupported)
    {
        /// <summary>
        /// TranslateTextAsync turns this null Text into an InvalidOperationException, so callers of
        /// that method never see it as a string.
        /// </summary>
        public static TranslationResult Unsupported { get; } = new(null, false);
    }
    public sealed record TranslationApiSettings(
        string BaseUrl,
        string ApiKey,
        string Model,
        bool EnableHistoryTranslation = false,
        bool EnableOutgoingTranslation = false,
        string IncomingTargetLanguage = "Chinese",
        string OutgoingSourceLanguage = Languages.AutoDetected,
        string OutgoingTargetLanguage = "English",
        bool? UseDeepL = null,
        string VpsBaseUrl = "https://translate.example/relay-api",
        string VpsApiToken = "",
        string VpsAccessToken = "",
        bool UseVps = true,
        string UpstreamEngine = TranslationEngines.Google,
        bool? EnableIncomingTranslation = null,
        bool BlockChineseOutgoing = true,
        bool ShowOutgoingOriginal = false,
        string? IgnoredSenderNames = "");

    /// <summary>
    /// What the translation logic reads of one account's tab; AccountTabContext is the program's.
    /// </summary>
    internal interface ITranslationAccount
    {
        ChatPlatform Platform { get; }
        string AccountId { get; }
        bool Removed { get; }
        /// <summary>
        /// Compared with the request's ChatId both before and after the provider call.
        /// </summary>
        string? ActiveChatId { get; }
        TranslationApiSettings? TranslationSettings { get; }
        VpsTranslationProvider? VpsTranslator { get; }
        ChatTranslationPreferencesStore ChatPreferences { get; }
        TranslationCacheStore TranslationCache { get; }
    }

    /// <summary>
    /// A message from a hosted page: "chat" reports the open chat, "translate" asks for a history,
    /// incoming or outgoing translation.
    /// </summary>
    internal sealed record TranslationRequest(
        string? Type,
        string? Kind,
        string? RequestId,
        string? ChatId,
        string? MessageKey = null,
        string? Text = null,
        string? Sender = null);

    /// <summary>
    /// Translates through the provider that the effective settings pick: the relay when UseVps is
    /// on, else DeepL directly when UseDeepL is on.
    /// </summary>
    internal sealed class TranslationService
    {
        private const string ServiceUninitialized = "翻译服务尚未初始化，请重新打开翻译设置。";
        private const string ChineseBlocked = "已开启“禁止发送中文”：本次消息将发送为中文，已阻止发送。可取消勾选“禁发中文”后重试。";
        /// <summary>
        /// Both limits are checked before any settings are read. Outgoing requests may omit the
        /// key, but a key that is present is still held to this length.
        /// </summary>
        private const int MaxMessageKeyLength = 512;
        private const int MaxTextLength = 5000;
        private readonly System.Net.Http.HttpMessageHandler? _deepLHandler;

        public TranslationService(System.Net.Http.HttpMessageHandler? deepLHandler = null) => _deepLHandler = deepLHandler;

        /// <summary>
        /// A chat's preferences replace the account values only when UseGlobalSettings is false;
        /// otherwise every value comes from the account. BlockChineseOutgoing and
        /// IgnoredSenderNames always come from the account. Example: if the chat has
        /// UseGlobalSettings false, its EnableIncomingTranslation is null and its
        /// EnableHistoryTranslation is true, incoming translation is on even when the account's
        /// incoming flag is false.
        /// </summary>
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

        /// <summary>
        /// Handles one request from a hosted page and returns the text for the page: the
        /// translation to show, or the text to send for a draft; null when nothing is to be shown
        /// or sent. Every status goes to <paramref name="showStatus"/>.
        /// </summary>
        public async Task<string?> TranslateAsync(
            ITranslationAccount account,
            TranslationRequest request,
            Action<string> showStatus,
            CancellationToken cancellationToken = default)
        {
            // Reports the status and returns null, so the page shows or sends nothing for this
            // request.
            string? Refuse(string status)
            {
                showStatus(status);
                return null;
            }

            var outgoing = request.Kind == "outgoing";
            if (request.Kind is not ("history" or "incoming" or "outgoing"))
                return Refuse("历史消息翻译失败：请求类型无效。");
            // Outgoing drafts are the only kind that may arrive without a message key; an empty
            // key is then used in the cache key.
            if (!outgoing && string.IsNullOrWhiteSpace(request.MessageKey))
                return Refuse("历史消息翻译失败：消息标识无效。");
            if (request.MessageKey?.Length > MaxMessageKeyLength)
                return Refuse("翻译失败：消息标识过长。");
            if (string.IsNullOrWhiteSpace(request.Text) || request.Text.Length > MaxTextLength)
                return Refuse(outgoing ? "发送翻译失败：文本为空或超出长度限制。请检查输入后重试。" : "历史消息翻译失败：文本为空或超出长度限制。");
            // The request must belong to the chat that is open now; the same comparison is
            // repeated after the await.
            if (string.IsNullOrWhiteSpace(request.ChatId) || request.ChatId != account.ActiveChatId)
                return Refuse("翻译请求对应的聊天已切换或无法识别；原文未处理。");
            if (account.TranslationSettings is not { } settings)
                return Refuse(ServiceUninitialized);

            var effective = Effective(settings, account.ChatPreferences.Load(request.ChatId));
            var text = request.Text;
            var enabled = request.Kind switch
            {
                "history" => effective.EnableHistoryTranslation,
                "incoming" => effective.EnableIncomingTranslation,
                _ => effective.EnableOutgoingTranslation
            };
            if (!enabled)
            {
                if (request.Kind == "history") return Refuse("当前聊天未启用自动历史翻译。");
                if (request.Kind == "incoming") return Refuse("当前聊天未启用接收新消息自动翻译。");
                // Without outgoing translation a draft is only checked against 禁发中文.
                if (!effective.BlockChineseOutgoing)
                    return Refuse("发送翻译失败：当前聊天未启用发送前翻译或会话标识无效。原文请检查后手动发送。");
                // With outgoing translation off but Chinese blocking on, the draft is sent
                // unchanged unless it contains CJK ideographs.
                return ContainsChinese(text) ? Refuse(ChineseBlocked) : text;
            }
            // Returns null without a status, so messages from ignored senders are skipped
            // silently.
            if (!outgoing && IsIgnoredSender(effective.IgnoredSenderNames, request.Sender)) return null;

            var (source, target) = outgoing
                ? (effective.OutgoingSourceLanguage, effective.OutgoingTargetLanguage)
                : (Languages.AutoDetected, effective.IncomingTargetLanguage);
            // Since && binds tighter than ||, a source of AutoDetected skips the source check,
            // while the target is always checked.
            if (source != Languages.AutoDetected && !Languages.IsValidSource(source) || !Languages.IsValidTarget(target))
                return Refuse("翻译失败：有效语言设置无效，请检查本聊天设置。");
            if (outgoing) showStatus("已捕获发送草稿，正在请求翻译。");

            // The engine is part of the cache key, so relay and direct DeepL results are stored
            // apart, and so are the different relay engines.
            var engine = effective.UseVps ? TranslationEngines.Normalize(effective.UpstreamEngine) : TranslationEngines.DeepL;
            var messageKey = request.MessageKey ?? string.Empty;
            if (!account.TranslationCache.TryGet(account.Platform, account.AccountId, request.Kind, request.ChatId, messageKey,
                    text, source, target, engine, out var translation))
            {
                // The provider is checked only on a cache miss, so a cached translation is still
                // returned after the provider settings become incomplete.
                if (ProviderProblem(settings, effective, account.VpsTranslator) is { } problem) return Refuse(problem);
                try
                {
                    translation = await TranslateTextAsync(settings, effective, account.VpsTranslator, text, source, target, cancellationToken);
                }
                catch (OperationCanceledException) when (outgoing && !cancellationToken.IsCancellationRequested)
                {
                    return Refuse("翻译请求超时；原文已恢复，请检查后重试。");
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    return Refuse("翻译失败：" + ex.Message);
                }
                // Stores only successful translations; each refusal path above returns before this
                // line.
                account.TranslationCache.Set(account.Platform, account.AccountId, request.Kind, request.ChatId, messageKey,
                    text, source, target, engine, translation);
            }

            // The page may have moved on while the provider answered.
            if (account.Removed) return Refuse("账号标签已关闭，翻译请求已取消。");
            if (account.ActiveChatId != request.ChatId)
                return Refuse(outgoing ? "会话切换导致发送取消；原文已恢复，请重新发送。" : "聊天已切换，翻译请求已取消。");
            // Incoming and history translations go back to the page here, without the Chinese
            // check.
            if (!outgoing) return translation;
            // The check looks at the translation alone, before the original is appended on the
            // next line.
            if (effective.BlockChineseOutgoing && ContainsChinese(translation)) return Refuse(ChineseBlocked);
            showStatus("译文已填入，正在发送。");
            // Example: translation "Hello" and original "你好" with ShowOutgoingOriginal on give
            // "Hello\n你好".
            return effective.ShowOutgoingOriginal ? translation + "\n" + text : translation;
        }

        /// <summary>
        /// Tests each UTF-16 char against the CJK Unified Ideographs block (U+4E00–U+9FFF) and
        /// Extension A (U+3400–U+4DBF).
        /// </summary>
        private static bool ContainsChinese(string text)
            => text.Any(character => character is >= '\u4e00' and <= '\u9fff' or >= '\u3400' and <= '\u4dbf');

        /// <summary>
        /// Names may be separated by ASCII or full-width commas or by line breaks. Entries are
        /// trimmed and compared ignoring case, so the list "bot1，Bot2" matches the sender " BOT2 ".
        /// A blank sender never matches.
        /// </summary>
        private static bool IsIgnoredSender(string names, string? sender)
            => !string.IsNullOrWhiteSpace(sender)
               && names.Split([',', '，', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Contains(sender.Trim(), StringComparer.OrdinalIgnoreCase);

        public async Task<string> TranslateTextAsync(
            TranslationApiSettings settings,
            EffectiveChatTranslationSettings effective,
            VpsTranslationProvider? vps,
            string text,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken = default)
        {
            // Repeated here because the method is public; once no problem is found, vps is
            // non-null whenever UseVps is on.
            if (ProviderProblem(settings, effective, vps) is { } problem) throw new InvalidOperationException(problem);
            TranslationResult result;
            if (effective.UseVps)
            {
                result = await vps!.TranslateAsync(text, sourceLanguage, targetLanguage, effective.UpstreamEngine, cancellationToken);
            }
            else
            {
                // A new DeepL provider is built and disposed on each call, using the optional
                // handler given to the constructor.
                using var deepL = new DeepLTranslationProvider(settings, _deepLHandler);
                result = await deepL.TranslateAsync(text, sourceLanguage, targetLanguage, cancellationToken);
            }
            return result.Text ?? throw new InvalidOperationException("翻译服务返回了空译文。");
        }

        /// <summary>
        /// The relay takes precedence over DeepL when both are on. With neither on, the service
        /// reports itself as uninitialized, and DeepL needs only a non-blank ApiKey.
        /// </summary>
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
            // A missing file and any of the four caught read, decrypt or parse errors all give
            // null; other exceptions propagate.
            if (!File.Exists(_settingsPath)) return null;
            try
            {
                var protectedBytes = File.ReadAllBytes(_settingsPath);
                var json = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var loaded = JsonSerializer.Deserialize<TranslationApiSettings>(json);
                // JSON can set these fields to null or blank, so they are filled again here: a
                // blank relay URL gets its default, null tokens become empty strings, and the
                // engine name is normalized.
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
            // Encrypted with DPAPI for the current Windows user, so only that user on this machine
            // can decrypt it in Load; the whole file is overwritten on each save.
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(json, null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_settingsPath, protectedBytes);
        }
    }
}

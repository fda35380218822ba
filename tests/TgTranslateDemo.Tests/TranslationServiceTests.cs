/*
 * Drives TranslationService through a fake account stored in a temporary folder and a recording
 * HTTP handler that returns a DeepL-style reply. The tests cover caching of history, outgoing
 * drafts with the original appended, refusals that send no request, blocking of Chinese drafts,
 * ignored senders, failures and timeouts, and replies dropped after the chat changes or the tab
 * closes. They also cover how chat preferences merge with account settings. Status callbacks are
 * collected in a list and compared with the exact messages.
 */
using System.Net;

namespace TgTranslateDemo.Tests;

public class TranslationServiceTests : IDisposable
{
    private const string Blocked = "已开启“禁止发送中文”：本次消息将发送为中文，已阻止发送。可取消勾选“禁发中文”后重试。";
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so each test gets a
    /// fresh folder and cache.
    /// </summary>
    private readonly TempFolder _folder = new();
    private readonly List<string> _statuses = [];

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// DeepL is on and the relay off, with history and outgoing translation enabled and Chinese
    /// blocking off.
    /// </summary>
    private static TranslationApiSettings DeepLSettings => new("https://api-free.deepl.com", "key", string.Empty,
        EnableHistoryTranslation: true, EnableOutgoingTranslation: true, UseDeepL: true, UseVps: false, BlockChineseOutgoing: false);

    private FakeAccount Account(TranslationApiSettings? settings) => new(_folder.Path) { TranslationSettings = settings };

    /// <summary>
    /// The chat id "chat" matches the fake account's open chat.
    /// </summary>
    private static TranslationRequest History(string text = "hello", string? sender = null)
        => new("translate", "history", "r1", "chat", "m1", text, sender);

    /// <summary>
    /// Outgoing drafts carry no message key.
    /// </summary>
    private static TranslationRequest Outgoing(string text = "你好") => new("translate", "outgoing", "r2", "chat", null, text);

    /// <summary>
    /// A new service is made on each call, so an answer given without a request comes from the
    /// account's cache store.
    /// </summary>
    private Task<string?> Translate(FakeAccount account, TranslationRequest request, RecordingHandler? handler = null)
        => new TranslationService(handler ?? Reply("Hallo")).TranslateAsync(account, request, _statuses.Add);

    /// <summary>
    /// The text is placed unescaped in the JSON, so it must not contain quotes.
    /// </summary>
    private static RecordingHandler Reply(string text, Action? onSend = null)
        => new(HttpStatusCode.OK, $$"""{"translations":[{"text":"{{text}}"}]}""", onSend);

    [Fact]
    public async Task HistoryIsTranslatedOnceAndThenAnsweredFromTheCache()
    {
        var handler = Reply("你好");
        var account = Account(DeepLSettings);

        Assert.Equal("你好", await Translate(account, History(), handler));
        // The second call finds the cached translation, and only one request is recorded.
        Assert.Equal("你好", await Translate(account, History(), handler));

        var (_, body) = Assert.Single(handler.Requests);
        // History is sent without a source language, so DeepL detects it; the target here is ZH.
        Assert.Equal("""{"text":["hello"],"target_lang":"ZH","source_lang":null}""", body);
        Assert.Empty(_statuses);
    }

    [Fact]
    public async Task OutgoingDraftIsTranslatedAndSentWithTheOriginalBelow()
    {
        var handler = Reply("Hello");
        var account = Account(DeepLSettings with { OutgoingSourceLanguage = "Chinese", ShowOutgoingOriginal = true, BlockChineseOutgoing = true });

        // The translation comes first and the original follows after a newline. Blocking does not
        // stop it, because the text sent is English.
        Assert.Equal("Hello\n你好", await Translate(account, Outgoing(), handler));

        Assert.Contains("\"target_lang\":\"EN\",\"source_lang\":\"ZH\"", handler.Requests.Single().Body);
        Assert.Equal(["已捕获发送草稿，正在请求翻译。", "译文已填入，正在发送。"], _statuses);
    }

    /// <summary>
    /// Each entry breaks one rule: an unknown kind, a blank key, a 513-character key, blank history
    /// text, a 5001-character draft, and a chat other than the open one.
    /// </summary>
    private static readonly Dictionary<string, TranslationRequest> InvalidRequests = new()
    {
        ["kind"] = History() with { Kind = "forward" },
        ["no key"] = History() with { MessageKey = " " },
        ["long key"] = History() with { MessageKey = new string('k', 513) },
        ["blank history"] = History(text: " "),
        ["long draft"] = Outgoing(new string('a', 5001)),
        ["other chat"] = History() with { ChatId = "other" },
    };

    [Theory]
    [InlineData("kind", "历史消息翻译失败：请求类型无效。")]
    [InlineData("no key", "历史消息翻译失败：消息标识无效。")]
    [InlineData("long key", "翻译失败：消息标识过长。")]
    [InlineData("blank history", "历史消息翻译失败：文本为空或超出长度限制。")]
    [InlineData("long draft", "发送翻译失败：文本为空或超出长度限制。请检查输入后重试。")]
    [InlineData("other chat", "翻译请求对应的聊天已切换或无法识别；原文未处理。")]
    public async Task InvalidRequestsAreRefusedWithoutARequest(string request, string status)
    {
        var handler = Reply("x");
        Assert.Null(await Translate(Account(DeepLSettings), InvalidRequests[request], handler));
        Assert.Equal([status], _statuses);
        // Each refusal gives exactly one status and sends nothing.
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// Settings that refuse: none at all, a disabled kind, Chinese blocking with outgoing
    /// translation off, an unknown target language, a blank key, and DeepL off with the relay off.
    /// </summary>
    public static TheoryData<TranslationApiSettings?, string, string> RefusingSettings => new()
    {
        { null, "history", "翻译服务尚未初始化，请重新打开翻译设置。" },
        { DeepLSettings with { EnableHistoryTranslation = false }, "history", "当前聊天未启用自动历史翻译。" },
        { DeepLSettings with { EnableIncomingTranslation = false }, "incoming", "当前聊天未启用接收新消息自动翻译。" },
        { DeepLSettings with { EnableOutgoingTranslation = false }, "outgoing", "发送翻译失败：当前聊天未启用发送前翻译或会话标识无效。原文请检查后手动发送。" },
        { DeepLSettings with { EnableOutgoingTranslation = false, BlockChineseOutgoing = true }, "outgoing", Blocked },
        { DeepLSettings with { IncomingTargetLanguage = "Klingon" }, "history", "翻译失败：有效语言设置无效，请检查本聊天设置。" },
        { DeepLSettings with { ApiKey = "" }, "history", "请先填写并保存 DeepL 翻译配置。" },
        { DeepLSettings with { UseDeepL = false }, "history", "翻译服务尚未初始化，请重新打开翻译设置。" },
    };

    [Theory]
    [MemberData(nameof(RefusingSettings))]
    public async Task SettingsThatDoNotAllowTheRequestRefuseIt(TranslationApiSettings? settings, string kind, string status)
    {
        var handler = Reply("x");
        Assert.Null(await Translate(Account(settings), History(text: "你好") with { Kind = kind }, handler));
        Assert.Equal(status, _statuses.Last());
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task BlockChineseChecksTheTextToSend()
    {
        var account = Account(DeepLSettings with { BlockChineseOutgoing = true });
        // The reply is still Chinese, so the translated draft is blocked.
        Assert.Null(await Translate(account, Outgoing(), Reply("还是中文")));
        Assert.Equal(Blocked, _statuses.Last());

        account.TranslationSettings = DeepLSettings with { EnableOutgoingTranslation = false, BlockChineseOutgoing = true };
        // With outgoing translation off, a draft without Chinese passes through unchanged.
        Assert.Equal("plain", await Translate(account, Outgoing("plain")));
    }

    [Fact]
    public async Task IgnoredSendersAreLeftAlone()
    {
        var handler = Reply("x");
        // Names are split at commas and newlines and compared trimmed and without case, so " alice
        // " matches Alice.
        var account = Account(DeepLSettings with { IgnoredSenderNames = "Bot, news\nAlice" });

        Assert.Null(await Translate(account, History(sender: " alice "), handler));
        Assert.Empty(_statuses);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task ProviderFailuresAndTimeoutsAreReported()
    {
        var account = Account(DeepLSettings);
        Assert.Null(await Translate(account, History(), new RecordingHandler(HttpStatusCode.Forbidden, "{}")));
        Assert.StartsWith("翻译失败：DeepL API 返回 HTTP 403", _statuses.Last());

        // The handler throws TaskCanceledException, as a timeout would.
        Assert.Null(await Translate(account, Outgoing("hi"), Reply("x", () => throw new TaskCanceledException())));
        Assert.Equal("翻译请求超时；原文已恢复，请检查后重试。", _statuses.Last());
    }

    [Fact]
    public async Task RepliesAfterTheChatChangedOrTheTabClosedAreDropped()
    {
        var account = Account(DeepLSettings);
        // onSend changes the open chat while the request is in flight, so the reply arrives for a
        // chat that is no longer open.
        Assert.Null(await Translate(account, History(), Reply("x", () => account.ActiveChatId = "next")));
        Assert.Equal("聊天已切换，翻译请求已取消。", _statuses.Last());

        account.ActiveChatId = "chat";
        Assert.Null(await Translate(account, Outgoing("hi"), Reply("x", () => account.ActiveChatId = "next")));
        Assert.Equal("会话切换导致发送取消；原文已恢复，请重新发送。", _statuses.Last());

        account.ActiveChatId = "chat";
        // Closing the tab during the request drops the reply as well.
        Assert.Null(await Translate(account, History(text: "bye"), Reply("x", () => account.Removed = true)));
        Assert.Equal("账号标签已关闭，翻译请求已取消。", _statuses.Last());
    }

    [Fact]
    public void ChatFieldsWinUnlessTheChatUsesTheAccountSettings()
    {
        var account = DeepLSettings with { IgnoredSenderNames = "Bot" };
        var chat = new ChatTranslationPreferences(false, false, true, EnableHistoryTranslation: false, IncomingTargetLanguage: "Japanese", UpstreamEngine: "deepl");

        var effective = TranslationService.Effective(account, chat);
        // Fields the chat sets replace the account's: DeepL off, relay on, history off and a
        // Japanese target.
        Assert.Equal((false, true, false, "Japanese", "deepl"),
            (effective.UseDeepL, effective.UseVps, effective.EnableHistoryTranslation, effective.IncomingTargetLanguage, effective.UpstreamEngine));
        // Fields the chat leaves keep the account's values, such as the ignored sender Bot.
        // Incoming is off because history is off.
        Assert.Equal((true, false, false, "Bot"),
            (effective.EnableOutgoingTranslation, effective.EnableIncomingTranslation, effective.BlockChineseOutgoing, effective.IgnoredSenderNames));

        // With UseGlobalSettings set to true, the chat preferences are ignored entirely.
        Assert.Equal(TranslationService.Effective(account, null), TranslationService.Effective(account, chat with { UseGlobalSettings = true }));
    }

    [Fact]
    public void IncomingFallsBackToAHistoryFlag()
    {
        Assert.True(TranslationService.Effective(DeepLSettings, null).EnableIncomingTranslation);
        Assert.False(TranslationService.Effective(DeepLSettings with { EnableIncomingTranslation = false }, null).EnableIncomingTranslation);
        // A chat that turns history off and leaves incoming unset turns incoming off, even when
        // the account enables it.
        Assert.False(TranslationService.Effective(DeepLSettings with { EnableIncomingTranslation = true },
            new ChatTranslationPreferences(false, EnableHistoryTranslation: false)).EnableIncomingTranslation);
    }

    private sealed class FakeAccount(string folder) : ITranslationAccount
    {
        public ChatPlatform Platform => ChatPlatform.Telegram;
        public string AccountId => "a1";
        public bool Removed { get; set; }
        /// <summary>
        /// Matches the chat id used by the request helpers.
        /// </summary>
        public string? ActiveChatId { get; set; } = "chat";
        public TranslationApiSettings? TranslationSettings { get; set; }
        public VpsTranslationProvider? VpsTranslator => null;
        /// <summary>
        /// Both stores live in the test's temporary folder.
        /// </summary>
        public ChatTranslationPreferencesStore ChatPreferences { get; } = new(folder, ChatPlatform.Telegram, "a1");
        public TranslationCacheStore TranslationCache { get; } = new(folder, ChatPlatform.Telegram, "a1");
    }
}

/*
 * Holds the per-account state behind one browser tab: identity, the WebView2 control and its tab,
 * lifecycle flags, connection status text, and per-account stores for chat preferences,
 * translation settings and the translation cache. Each store is rooted in the account's profile
 * folder, so accounts keep separate data. The constructor only wires the stores and sets defaults;
 * other code reads and updates the settable properties.
 */
namespace TgTranslateDemo;

internal sealed class AccountTabContext : ITranslationAccount
{
    public AccountTabContext(string accountId, string displayName, ChatPlatform platform, int number, string profileDataFolder, Microsoft.Web.WebView2.Wpf.WebView2 webView, System.Windows.Controls.TabItem tab)
    {
        AccountId = accountId;
        DisplayName = displayName;
        Platform = platform;
        Number = number;
        ProfileDataFolder = profileDataFolder;
        WebView = webView;
        Tab = tab;
        // Starts unscaled at 1.0 until other code changes it.
        ZoomFactor = 1.0;
        // Both the status and its source start with the same placeholder text.
        ConnectionStatus = "待初始化";
        ConnectionStatusSource = "待初始化";
        ChatPreferences = new ChatTranslationPreferencesStore(profileDataFolder, platform, accountId);
        // Keeping the settings file inside the profile folder gives each account its own
        // translation settings.
        TranslationSettingsStore = new TranslationApiSettingsStore(Path.Combine(profileDataFolder, "translation-settings.bin"));
        TranslationCache = new TranslationCacheStore(profileDataFolder, platform, accountId);
        // A plain object that exists only for callers to lock on.
        NetworkProbeLock = new object();
        // Ordinal comparers make keys match case-sensitively, character by character.
        WebSocketPaths = new(StringComparer.Ordinal);
        AttachedTargetSessions = new(StringComparer.Ordinal);
    }

    public string AccountId { get; }
    public string DisplayName { get; }
    public ChatPlatform Platform { get; }
    public int Number { get; }
    public string ProfileDataFolder { get; }
    public Microsoft.Web.WebView2.Wpf.WebView2 WebView { get; }
    public System.Windows.Controls.TabItem Tab { get; }
    public double ZoomFactor { get; set; }
    /// <summary>
    /// Null until other code assigns it, since the constructor leaves it unset.
    /// </summary>
    public Microsoft.Web.WebView2.Core.CoreWebView2? Core { get; set; }
    public bool Initialized { get; set; }
    public bool Initializing { get; set; }
    public bool Removed { get; set; }
    public int NavigationGeneration { get; set; }
    public string ConnectionStatus { get; set; }
    public string ConnectionStatusSource { get; set; }
    public string? ActiveChatId { get; set; }
    public ChatTranslationPreferencesStore ChatPreferences { get; }
    public TranslationApiSettingsStore TranslationSettingsStore { get; }
    public TranslationApiSettings TranslationSettings { get; set; }
    public VpsTranslationProvider? VpsTranslator { get; set; }
    public TranslationCacheStore TranslationCache { get; }
    public string? ChromiumNetLogPath { get; set; }
    public string? NetworkProbeLogPath { get; set; }
    public int NetworkProbeEntries { get; set; }
    public object NetworkProbeLock { get; }
    public System.Collections.Concurrent.ConcurrentDictionary<string, string> WebSocketPaths { get; }
    public System.Collections.Concurrent.ConcurrentDictionary<string, byte> AttachedTargetSessions { get; }
}

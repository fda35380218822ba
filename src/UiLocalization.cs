/*
 * Keeps the WPF interface language. At startup it reads a saved choice and loads the matching
 * localization dictionaries into the application's merged resources. It also pushes flow direction
 * and language onto every open window and raises LanguageChanged. Initialize must run once the
 * application's resources exist, and SetLanguage later switches the language and saves it. Get and
 * Format read strings from the loaded dictionaries and fall back to the key itself. LocalizeStatus
 * turns Chinese status text into resource strings, trying exact matches first, then prefixes, then
 * regex patterns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Markup;

namespace TgTranslateDemo;

internal static class UiLocalization
{
    private const string DefaultLanguage = "zh-CN";
    /// <summary>
    /// Saved per user under local application data, and the file holds only the language code as
    /// plain text.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalsaTec", "ui-language.txt");
    public static string CurrentLanguage { get; private set; } = DefaultLanguage;
    /// <summary>
    /// Arabic is the only right-to-left code among the three that IsSupported accepts.
    /// </summary>
    public static bool IsRightToLeft => CurrentLanguage == "ar";
    public static event EventHandler? LanguageChanged;

    public static void Initialize()
    {
        string language = DefaultLanguage;
        // A missing, unreadable, empty or unsupported file leaves the default in place, and Trim
        // tolerates a trailing newline.
        try { if (File.Exists(SettingsPath)) { var candidate = File.ReadAllText(SettingsPath).Trim(); if (IsSupported(candidate)) language = candidate; } }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { /* Defaults are safe. */ }
        // Apply runs even when nothing was read, so the default dictionary is always loaded.
        Apply(language);
    }

    public static void SetLanguage(string language)
    {
        if (!IsSupported(language)) throw new ArgumentException("Unsupported interface language.", nameof(language));
        // The language is applied before it is saved, so a failed write still changes the running
        // session.
        Apply(language);
        try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!); File.WriteAllText(SettingsPath, language); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { /* Session setting still applies. */ }
    }

    /// <summary>
    /// Returns the key itself when there is no application or the resource is missing or is not a
    /// string, so an untranslated key shows up as its name.
    /// </summary>
    public static string Get(string key) => Application.Current?.TryFindResource(key) as string ?? key;
    /// <summary>
    /// Placeholders such as {0} are filled using the culture of the current language, so numbers
    /// and dates follow that language.
    /// </summary>
    public static string Format(string key, params object[] values) => string.Format(CultureInfo.GetCultureInfo(CurrentLanguage), Get(key), values);
    public static string NativeName(string language) => language switch { "en" => "English", "ar" => "العربية", _ => "简体中文" };

    /// <summary>
    /// Status strings are produced in Chinese; when another interface language is active,
    /// known strings are mapped to localized resources for display.
    /// </summary>
    public static string LocalizeStatus(string? text)
    {
        // In the default language the Chinese text is already right, so it passes through
        // unchanged, and null or blank text is returned as given.
        if (CurrentLanguage == DefaultLanguage || string.IsNullOrWhiteSpace(text)) return text!;
        if (StatusKeys.TryGetValue(text, out var key)) return Get(key);

        // The rest of the text after a matched prefix becomes argument {0}; for example
        // "测试失败：timeout" becomes Format("Workspace_TestFailed", "timeout").
        foreach (var prefix in StatusPrefixes)
            if (text.StartsWith(prefix.Key, StringComparison.Ordinal)) return Format(prefix.Value, text[prefix.Key.Length..]);

        // The capture groups fill the resource's placeholders in order, and Names sets only how
        // many groups are copied. Singleline lets the captured translation span several lines.
        var parameterizedPatterns = new (string Pattern, RegexOptions Options, string Key, string[] Names)[]
        {
            ("^(.+) Web 已加载$", RegexOptions.None, "Workspace_Loaded", new[] { "account" }),
            ("^(.+) Web 加载失败，请检查网络后重试$", RegexOptions.None, "Workspace_LoadFailed", new[] { "account" }),
            ("^正在重新载入 (.+) Web…$", RegexOptions.None, "Workspace_Reloading", new[] { "account" }),
            ("^(.+)测试成功：(.*)$", RegexOptions.Singleline, "Workspace_TestSucceeded", new[] { "account", "translation" }),
            ("^Telegram 聊天记录已确认发送（会话 (.+)，消息 (.+)）。$", RegexOptions.None, "Status_OutgoingConfirmed", new[] { "chat", "message" })
        };
        foreach (var item in parameterizedPatterns)
        {
            var match = Regex.Match(text, item.Pattern, item.Options);
            if (!match.Success) continue;
            var values = new object[item.Names.Length];
            // Group 0 is the whole match, so the captures start at group 1.
            for (var index = 0; index < values.Length; index++) values[index] = match.Groups[index + 1].Value;
            return Format(item.Key, values);
        }
        // Text that no rule recognises is shown as it is, still in Chinese.
        return text;
    }

    public static void ApplyWindow(Window window)
    {
        // Apply calls this for windows that are already open, so a window created later needs its
        // own call.
        window.FlowDirection = IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        window.Language = XmlLanguage.GetLanguage(CurrentLanguage);
    }

    private static bool IsSupported(string language) => language is "zh-CN" or "en" or "ar";
    private static void Apply(string language)
    {
        CurrentLanguage = language;
        var resources = Application.Current.Resources;
        // Walking backwards keeps RemoveAt from shifting entries not yet visited, and every
        // dictionary whose source contains "/Localization/" is removed so that switching never
        // stacks languages.
        for (var index = resources.MergedDictionaries.Count - 1; index >= 0; index--)
        {
            var source = resources.MergedDictionaries[index].Source?.OriginalString;
            if (source?.Contains("/Localization/", StringComparison.OrdinalIgnoreCase) == true) resources.MergedDictionaries.RemoveAt(index);
        }
        // The default dictionary is added first and the chosen one after it, so the later
        // dictionary wins and keys missing from it still resolve to the default text.
        resources.MergedDictionaries.Add(Load(DefaultLanguage));
        if (language != DefaultLanguage) resources.MergedDictionaries.Add(Load(language));
        foreach (Window window in Application.Current.Windows) ApplyWindow(window);
        // The sender is null because the class is static, and handlers run after all windows have
        // been updated.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }
    /// <summary>
    /// The relative path sits under "/Localization/", which is exactly what the removal filter in
    /// Apply matches.
    /// </summary>
    private static ResourceDictionary Load(string language) => new() { Source = new Uri("/Localization/" + language + ".xaml", UriKind.Relative) };

    /// <summary>
    /// Matched exactly and ordinally against the whole status text, and several texts can share one
    /// key, as the two "switched" messages share Status_ChatSwitched.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> StatusKeys = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["待初始化"] = "Workspace_Pending",
        ["由官方网页提供登录与聊天"] = "App_OfficialChat",
        ["聊天已切换，翻译请求已取消。"] = "Status_ChatSwitched",
        ["页面已切换，翻译请求已取消。"] = "Status_ChatSwitched",
        ["账号标签已关闭，翻译请求已取消。"] = "Workspace_AccountClosed",
        ["发送翻译状态已更新。"] = "Status_SendingUpdated",
        ["已捕获发送草稿，正在请求翻译。"] = "Status_OutgoingCaptured",
        ["翻译请求超时；原文已恢复，请检查后重试。"] = "Status_OutgoingTimeout",
        ["会话切换导致发送取消；原文已恢复，请重新发送。"] = "Status_OutgoingSwitchCancelled",
        ["已开启“禁止发送中文”：本次消息将发送为中文，已阻止发送。可取消勾选“禁发中文”后重试。"] = "Status_OutgoingBlocked",
        ["正在发送原会话消息，完成后切换聊天。"] = "Status_OutgoingWait",
        ["发送翻译失败；如原聊天仍打开，原文已恢复。"] = "Status_OutgoingFailed",
        ["草稿或输入框已变化，已取消翻译发送。"] = "Status_OutgoingDraftChanged",
        ["译文未能安全填入，已取消发送。"] = "Status_OutgoingFillFailed",
        ["译文已填入，正在发送。"] = "Status_OutgoingFilling",
        ["译文已发送。"] = "Status_OutgoingSent",
        ["正在恢复原会话草稿；完成后继续切换。"] = "Status_OutgoingRestore",
        ["活动会话已变化，译文未发送；原文已恢复。"] = "Status_OutgoingActiveChanged",
        ["已开启“禁止发送中文”，将阻止发送中文消息。"] = "Status_BlockEnabled",
        ["已关闭“禁止发送中文”，恢复按翻译设置发送。"] = "Status_BlockDisabled",
        ["发送翻译失败：请求编号无效，原文请重新输入。"] = "Status_OutgoingInvalidId",
        ["历史消息翻译失败：文本为空或超出长度限制。"] = "Status_InvalidText",
        ["发送翻译失败：文本为空或超出长度限制。请检查输入后重试。"] = "Status_InvalidOutgoing",
        ["翻译请求对应的聊天已切换或无法识别；原文未处理。"] = "Status_ChatUnknown",
        ["历史消息翻译失败：消息标识无效。"] = "Status_InvalidMessageKey",
        ["历史消息翻译失败：请求类型无效。"] = "Status_InvalidRequestKind",
        ["翻译失败：消息标识过长。"] = "Status_MessageKeyLong",
        ["当前聊天未启用自动历史翻译。"] = "Status_HistoryDisabled",
        ["当前聊天未启用接收新消息自动翻译。"] = "Status_IncomingDisabled",
        ["发送翻译失败：当前聊天未启用发送前翻译或会话标识无效。原文请检查后手动发送。"] = "Status_OutgoingDisabled",
        ["历史消息翻译失败：目标语言无效。"] = "Status_TargetInvalid",
        ["翻译失败：有效语言设置无效，请检查本聊天设置。"] = "Status_SettingsInvalid",
        ["重复翻译请求已被忽略，请检查原请求状态后重试。"] = "Status_Duplicate",
        ["翻译请求队列已满，请稍后重试。"] = "Status_QueueFull",
        ["翻译请求因高优先级任务到达而延后，请稍后重试。"] = "Status_QueueEvicted",
        ["翻译已取消，草稿或聊天页面可能已变化。"] = "Status_TranslationCancelled",
        ["翻译服务尚未初始化，请重新打开翻译设置。"] = "Status_ServiceUninitialized",
        ["请先填写并保存 DeepL 翻译配置。"] = "Status_DeepLUnconfigured",
        ["请先选择目标语言。"] = "Status_TargetRequired",
        ["Telegram 聊天记录暂未确认这条消息；请检查原会话及发送状态。"] = "Status_OutgoingUnconfirmed",
        ["WebView2 初始化失败"] = "Workspace_InitFailed"
    };
    /// <summary>
    /// Each prefix ends with a full-width colon, and whatever follows it is passed through as
    /// argument {0}.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyDictionary<string, string> StatusPrefixes = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["翻译失败："] = "Workspace_TranslationFailed",
        ["直接发送失败："] = "Status_OutgoingDirectError",
        ["无法打开外部链接："] = "Workspace_OpenLinkFailed",
        ["无法添加账号："] = "Workspace_AddAccountFailed",
        ["账号标签已关闭，但无法写入移除标记："] = "Workspace_AccountCloseFailed",
        ["保存本聊天设置失败："] = "Workspace_ChatSaveFailed",
        ["保存失败："] = "Workspace_SaveFailed",
        ["测试失败："] = "Workspace_TestFailed"
    };
}

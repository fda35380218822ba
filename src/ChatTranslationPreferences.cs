/*
 * Two records describe per-chat translation options: one with optional, nullable fields plus a
 * UseGlobalSettings flag, and one with non-nullable values.
 */
using System.Windows;

namespace TgTranslateDemo;

/// <summary>
/// A default instance sets UseGlobalSettings to true and leaves every other member null.
/// </summary>
internal sealed record ChatTranslationPreferences(
    bool UseGlobalSettings = true,
    bool? UseDeepL = null,
    bool? UseVps = null,
    bool? EnableHistoryTranslation = null,
    bool? EnableOutgoingTranslation = null,
    string? IncomingTargetLanguage = null,
    string? OutgoingSourceLanguage = null,
    string? OutgoingTargetLanguage = null,
    string? UpstreamEngine = null,
    bool? EnableIncomingTranslation = null,
    bool? ShowOutgoingOriginal = null);

/// <summary>
/// The last five members are optional; BlockChineseOutgoing defaults to true and IgnoredSenderNames
/// to empty.
/// </summary>
internal sealed record EffectiveChatTranslationSettings(
    bool UseDeepL,
    bool UseVps,
    bool EnableHistoryTranslation,
    bool EnableOutgoingTranslation,
    string IncomingTargetLanguage,
    string OutgoingSourceLanguage,
    string OutgoingTargetLanguage,
    string UpstreamEngine = TranslationEngines.Niutrans,
    bool EnableIncomingTranslation = false,
    bool ShowOutgoingOriginal = false,
    bool BlockChineseOutgoing = true,
    string IgnoredSenderNames = "");

/*
 * Maps between stored engine identifiers and the mode names used in settings, matching
 * case-insensitively. Anything other than DeepL maps to Google.
 */
namespace TgTranslateDemo;

internal static class TranslationEngines
{
    public const string Niutrans = "niutrans";
    public const string Google = "google";
    public const string DeepL = "deepl";
    public const string VpsMode = "Vps";
    public const string GoogleMode = "Google";
    public const string DeepLMode = "DeepL";

    /// <summary>
    /// True for each of the three mode names; any other string returns false.
    /// </summary>
    public static bool UsesService(string mode) => mode is VpsMode or GoogleMode or DeepLMode;

    public static string FromMode(string mode) => mode switch
    {
        DeepLMode => DeepL,
        _ => Google
    };

    public static string ToMode(string engine) => IsDeepL(engine) ? DeepLMode : GoogleMode;

    public static string Normalize(string engine) => IsDeepL(engine) ? DeepL : Google;

    /// <summary>
    /// Chooses one of three localization keys, so anything that is neither Google nor DeepL gets
    /// the Niu label.
    /// </summary>
    public static string DisplayName(string engine) => UiLocalization.Get(IsGoogle(engine) ? "Engine_Google" : IsDeepL(engine) ? "Engine_DeepL" : "Engine_Niu");
    private static bool IsGoogle(string engine) => string.Equals(engine, Google, StringComparison.OrdinalIgnoreCase);
    private static bool IsDeepL(string engine) => string.Equals(engine, DeepL, StringComparison.OrdinalIgnoreCase);
}

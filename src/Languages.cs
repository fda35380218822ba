/*
 * Builds one language catalog for three engines and maps internal names to each engine's codes.
 * The DeepL list comes first. Niutrans entries whose code no DeepL entry already carries are
 * appended under "niu:" names, then Google entries whose internal name is new. Per-engine lists
 * are cut from that catalog, and the Google list is re-projected with Google's names and codes.
 * Static fields initialise in textual order, so each declaration must stay below the ones it
 * reads.
 */
namespace TgTranslateDemo;

public static class Languages
{
    public const string AutoDetected = "auto-detected";

    /// <summary>
    /// Not part of All; GetAvailableLanguages prepends it only to source lists.
    /// </summary>
    public static readonly LanguageOption AutoDetect = new(
        InternalName: AutoDetected,
        DisplayName: "自动检测",
        DeepLCode: null,
        NiutransCode: null,
        EnglishName: "Auto detect",
        GoogleCode: null);

    /// <summary>
    /// Arguments are internal name, Chinese display name, DeepL code, Niutrans code and English
    /// name. Entries with a null Niutrans code, such as the regional variants, stay out of the
    /// Niutrans list.
    /// </summary>
    private static readonly IReadOnlyList<LanguageOption> DeepLSupported =
    [
        new("English", "英语", "EN", "en", "English"),
        new("Chinese", "中文(简体)", "ZH", "zh", "Chinese (Simplified)"),
        new("Japanese", "日语", "JA", "ja", "Japanese"),
        new("Korean", "韩语", "KO", "ko", "Korean"),
        new("French", "法语", "FR", "fr", "French"),
        new("German", "德语", "DE", "de", "German"),
        new("Spanish", "西班牙语", "ES", "es", "Spanish"),
        new("Russian", "俄语", "RU", "ru", "Russian"),
        new("Portuguese", "葡萄牙语", "PT", "pt", "Portuguese"),
        new("Italian", "意大利语", "IT", "it", "Italian"),
        new("Dutch", "荷兰语", "NL", "nl", "Dutch"),
        new("Turkish", "土耳其语", "TR", "tr", "Turkish"),
        new("Polish", "波兰语", "PL", "pl", "Polish"),
        new("Ukrainian", "乌克兰语", "UK", "uk", "Ukrainian"),
        new("Arabic", "阿拉伯语", "AR", "ar", "Arabic"),
        new("Swedish", "瑞典语", "SV", "sv", "Swedish"),
        new("Danish", "丹麦语", "DA", "da", "Danish"),
        new("Finnish", "芬兰语", "FI", "fi", "Finnish"),
        new("Greek", "希腊语", "EL", "el", "Greek"),
        new("Czech", "捷克语", "CS", "cs", "Czech"),
        new("Hungarian", "匈牙利语", "HU", "hu", "Hungarian"),
        new("Indonesian", "印尼语", "ID", "id", "Indonesian"),
        new("Romanian", "罗马尼亚语", "RO", "ro", "Romanian"),
        new("Bulgarian", "保加利亚语", "BG", "bg", "Bulgarian"),
        new("Slovak", "斯洛伐克语", "SK", "sk", "Slovak"),
        new("Slovenian", "斯洛文尼亚语", "SL", "sl", "Slovenian"),
        new("Estonian", "爱沙尼亚语", "ET", "et", "Estonian"),
        new("Latvian", "拉脱维亚语", "LV", "lv", "Latvian"),
        new("Lithuanian", "立陶宛语", "LT", "lt", "Lithuanian"),
        new("English-GB", "英语（英国）", "EN-GB", null, "English (UK)"),
        new("English-US", "英语（美国）", "EN-US", null, "English (US)"),
        new("Portuguese-BR", "葡萄牙语（巴西）", "PT-BR", null, "Portuguese (Brazil)"),
        new("Portuguese-PT", "葡萄牙语（葡萄牙）", "PT-PT", null, "Portuguese (Portugal)"),
        new("Norwegian", "挪威语", "NB", null, "Norwegian"),
        new("Vietnamese", "越南语", "VI", null, "Vietnamese"),
        new("Hebrew", "希伯来语", "HE", null, "Hebrew"),
        new("Thai", "泰语", "TH", null, "Thai"),
    ];

    /// <summary>
    /// Must follow DeepLSupported, which BuildLanguageCatalog reads; declared above it, that field
    /// would still be null.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> All = BuildLanguageCatalog();

    public static readonly IReadOnlyList<LanguageOption> Niutrans = All.Where(option => option.NiutransCode is not null).ToList();

    /// <summary>
    /// ToDictionary throws on a repeated name, so BuildLanguageCatalog's key set keeps added Google
    /// names unique.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LanguageOption> ByInternal =
        All.ToDictionary(x => x.InternalName, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every Google catalog name is in ByInternal, because BuildLanguageCatalog added the missing
    /// ones. Each copy replaces the names and sets GoogleCode while keeping the DeepL and Niutrans
    /// codes.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> Google = GoogleLanguageCatalog.All
        .Select(google => ByInternal[google.InternalName] with
        {
            DisplayName = google.ChineseName,
            EnglishName = google.EnglishName,
            GoogleCode = google.Code
        })
        .ToList();

    private static readonly IReadOnlyDictionary<string, LanguageOption> GoogleByInternal =
        Google.ToDictionary(x => x.InternalName, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<LanguageOption> GetAvailableLanguages(string? engine, bool isSource)
    {
        // A null or unknown engine falls back to the DeepL list.
        IReadOnlyList<LanguageOption> baseList = string.Equals(engine, TranslationEngines.Google, StringComparison.OrdinalIgnoreCase) ? Google
                                               : string.Equals(engine, TranslationEngines.Niutrans, StringComparison.OrdinalIgnoreCase) ? Niutrans
                                               : DeepLSupported;

        // Source lists are fresh copies with auto-detect first; target lists are the shared static
        // lists.
        return isSource ? baseList.Prepend(AutoDetect).ToList() : baseList;
    }

    public static string? ToDeepLCode(string? internalName)
    {
        if (string.IsNullOrWhiteSpace(internalName)) return null;
        return ByInternal.TryGetValue(internalName, out var l) ? l.DeepLCode : null;
    }

    public static string? ToNiutransCode(string? internalName)
    {
        if (string.IsNullOrWhiteSpace(internalName)) return null;
        return ByInternal.TryGetValue(internalName, out var l) ? l.NiutransCode : null;
    }

    public static string? ToGoogleCode(string? internalName)
    {
        if (string.IsNullOrWhiteSpace(internalName)) return null;
        // Looked up in the Google copies, which carry a GoogleCode set from the Google catalog
        // even for entries that began in the DeepL list.
        return GoogleByInternal.TryGetValue(internalName, out var l) ? l.GoogleCode : null;
    }

    public static bool IsValidSource(string? internalName)
        => !string.IsNullOrWhiteSpace(internalName) && ByInternal.ContainsKey(internalName);

    /// <summary>
    /// Targets follow the same rule as sources: any name in the combined catalog passes, whatever
    /// the engine.
    /// </summary>
    public static bool IsValidTarget(string? internalName)
        => IsValidSource(internalName);

    public static LanguageOption? Find(string? internalName)
        => string.IsNullOrWhiteSpace(internalName) ? null
         : ByInternal.TryGetValue(internalName, out var l) ? l : null;

    private static List<LanguageOption> BuildLanguageCatalog()
    {
        // A Niutrans entry with code "de" is dropped because German already carries "de"; a code
        // no DeepL entry has becomes "niu:" plus that code.
        var options = DeepLSupported.Concat(
            NiutransLanguageCatalog.All
                .Where(niu => !DeepLSupported.Any(deepL => string.Equals(deepL.NiutransCode, niu.Code, StringComparison.OrdinalIgnoreCase)))
                .Select(niu => new LanguageOption($"niu:{niu.Code}", niu.ChineseName, null, niu.Code, niu.EnglishName))).ToList();
        var keys = options.Select(option => option.InternalName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var google in GoogleLanguageCatalog.All)
        {
            // Add returns false for a name already present in any casing, so existing entries win.
            if (keys.Add(google.InternalName))
                options.Add(new LanguageOption(google.InternalName, google.ChineseName, null, null, google.EnglishName, google.Code));
        }
        return options;
    }
}

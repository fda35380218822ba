namespace TgTranslateDemo;

/// <summary>
/// One language of a catalogue; the internal name is what settings store, the codes are what each
/// engine is sent.
/// </summary>
public sealed record LanguageOption(
    string InternalName,
    string DisplayName,
    string? DeepLCode,
    string? NiutransCode,
    string EnglishName,
    string? GoogleCode = null)
{
    public string DisplayText => $"{DisplayName} ({EnglishName})";

    public bool Matches(string query)
        => new[] { DisplayName, EnglishName, InternalName, DeepLCode, NiutransCode, GoogleCode }
            .Any(value => value?.StartsWith(query, StringComparison.OrdinalIgnoreCase) == true);
}

/*
 * Checks the language catalogues: each engine's codes, auto-detection offered only as a source,
 * and prefix matching.
 */
namespace TgTranslateDemo.Tests;

public class LanguagesTests
{
    [Fact]
    public void CataloguesBuildWithEachEnginesCodes()
    {
        Assert.Equal(GoogleLanguageCatalog.All.Count, Languages.Google.Count);
        Assert.Equal("ZH", Languages.ToDeepLCode("Chinese"));
        Assert.Equal("zh-CN", Languages.ToGoogleCode("Chinese"));
        Assert.Equal("zh", Languages.ToNiutransCode("Chinese"));
        // Prefixed names such as niu:cht and google:ug can have codes for some engines and none
        // for others.
        Assert.Equal("zh-TW", Languages.ToGoogleCode("niu:cht"));
        Assert.Null(Languages.ToDeepLCode("niu:cht"));
        Assert.Equal("ug", Languages.ToGoogleCode("google:ug"));
        Assert.Null(Languages.ToGoogleCode("English-GB"));
    }

    [Theory]
    [InlineData("google")]
    [InlineData("niutrans")]
    [InlineData(null)]
    public void AutoDetectIsOfferedOnlyAsSource(string? engine)
    {
        // Auto-detection is first in every source list, including for a null engine.
        Assert.Equal(Languages.AutoDetected, Languages.GetAvailableLanguages(engine, isSource: true)[0].InternalName);
        Assert.DoesNotContain(Languages.GetAvailableLanguages(engine, isSource: false), option => option.InternalName == Languages.AutoDetected);
        Assert.False(Languages.IsValidTarget(Languages.AutoDetected));
    }

    [Fact]
    public void MatchesByPrefixOfAnyNameOrCode()
    {
        var chinese = Languages.Find("Chinese")!;
        Assert.True(chinese.Matches("中文"));
        Assert.True(chinese.Matches("chin"));
        Assert.True(chinese.Matches("zh"));
        // Only prefixes match, so a string taken from inside a name does not.
        Assert.False(chinese.Matches("hinese"));
    }
}

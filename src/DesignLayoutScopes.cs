/*
 * Lists the interface names that may own layout overrides and maps each one to its layout file
 * name.
 */
namespace TgTranslateDemo;

/// <summary>
/// 每个界面保存自己的布局与控件可见性设置。
/// </summary>
public static class DesignLayoutScopes
{
    public const string MainWindow = nameof(MainWindow);

    public static readonly string[] All =
    [
        MainWindow,
        nameof(TranslationSettingsView),
        nameof(ChatTranslationSettingsView),
        nameof(TranslationSettingsWindow),
        nameof(UpdateWindow),
        nameof(AccountLabelDialog),
        nameof(LanguageSearchBox)
    ];

    /// <summary>
    /// For example, "MainWindow" becomes "MainWindow.xaml".
    /// </summary>
    public static string FileName(string scope)
    {
        return scope + ".xaml";
    }
}

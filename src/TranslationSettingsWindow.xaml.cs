/*
 * A window that hosts a given settings view under a localized title (default key
 * Settings_GlobalTitle) and re-translates the title when the UI language changes.
 */
using System.Windows;

namespace TgTranslateDemo;

public partial class TranslationSettingsWindow : Window
{
    public TranslationSettingsWindow(UIElement settingsContent, string? titleKey = null)
    {
        InitializeComponent();
        UiLocalization.ApplyWindow(this);
        var resolvedTitleKey = titleKey ?? "Settings_GlobalTitle";
        Title = UiLocalization.Get(resolvedTitleKey);
        SettingsContent.Content = settingsContent;
        DesignLayoutEngine.Apply(this, App.Design.Elements, nameof(TranslationSettingsWindow));

        // 切换语言时更新窗口标题；窗口关闭时取消订阅并释放嵌入的设置内容。
        EventHandler updateTitle = (_, _) => Title = UiLocalization.Get(resolvedTitleKey);
        UiLocalization.LanguageChanged += updateTitle;
        Closed += (_, _) =>
        {
            UiLocalization.LanguageChanged -= updateTitle;
            // Detaching the content lets the same view be hosted by another window, since a WPF
            // element can have only one parent.
            SettingsContent.Content = null;
        };
    }
}

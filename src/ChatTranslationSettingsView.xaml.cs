/*
 * Edits one chat's translation overrides in a WPF panel. LoadSettings fills the controls from
 * stored preferences, falling back field by field to the effective global settings, and
 * ReadSettings turns the controls back into a preferences record. While the global-settings box is
 * checked, every override control is disabled and ReadSettings returns a record carrying only that
 * flag. Changing the engine rebuilds all three language lists from what that engine offers, and
 * the _loading flag mutes change handlers while the code itself sets controls.
 */
using System.Windows;
using System.Windows.Controls;

namespace TgTranslateDemo;

public partial class ChatTranslationSettingsView : UserControl
{
    /// <summary>
    /// Starts true so handlers fired during InitializeComponent do nothing; the constructor clears
    /// it, then refreshes languages and enabled state once.
    /// </summary>
    private bool _loading = true;

    public ChatTranslationSettingsView()
    {
        InitializeComponent();
        // Each item's Tag holds the engine mode string; the rest of the class reads and sets
        // TranslationMode.SelectedValue as that string.
        TranslationMode.Items.Add(new ComboBoxItem
        {
            Content = UiLocalization.Get(
                "Engine_Google"),
            Tag = TranslationEngines.GoogleMode
        });
        TranslationMode.Items.Add(new ComboBoxItem
        {
            Content = UiLocalization.Get(
                "Engine_DeepL"),
            Tag = TranslationEngines.DeepLMode
        });
        TranslationMode.SelectedIndex = 0;
        TranslationMode.SelectionChanged +=
            TranslationMode_SelectionChanged;
        // Only checks the box; nothing is saved here.
        RestoreGlobalButton.Click += (_, _) =>
            UseGlobalSettings.IsChecked = true;
        _loading = false;
        UpdateLanguages();
        UpdateControlsEnabled();
        DesignLayoutEngine.Apply(this, App.Design.Elements, nameof(ChatTranslationSettingsView));
    }

    internal void RefreshUiText()
    {
        // Relabels engine items from their mode tags and rebuilds the language lists, passing the
        // current selections so they survive the refresh.
        foreach (var item in TranslationMode.Items
            .OfType<ComboBoxItem>())
        {
            item.Content = TranslationEngines.DisplayName(
                TranslationEngines.FromMode(item.Tag as string));
        }
        UpdateLanguages(
            IncomingTargetLanguage.SelectedLanguage,
            OutgoingSourceLanguage.SelectedLanguage,
            OutgoingTargetLanguage.SelectedLanguage);
    }

    internal void LoadSettings(
        ChatTranslationPreferences? preferences,
        EffectiveChatTranslationSettings global)
    {
        // Setting SelectedValue below would otherwise call UpdateLanguages with no selections
        // before the stored languages are applied. The finally restores the flag even if a setter
        // throws.
        _loading = true;
        try
        {
            var useGlobal = preferences is null
                || preferences.UseGlobalSettings;
            UseGlobalSettings.IsChecked = useGlobal;
            TranslationMode.SelectedValue =
                TranslationEngines.ToMode(
                    preferences?.UpstreamEngine
                    ?? global.UpstreamEngine);
            HistoryTranslationEnabled.IsChecked =
                preferences?.EnableHistoryTranslation
                ?? global.EnableHistoryTranslation;
            // With no explicit incoming flag, the chat's history flag wins over the global one:
            // incoming null, history false and global incoming true leaves the box unchecked.
            IncomingTranslationEnabled.IsChecked =
                preferences?.EnableIncomingTranslation
                ?? preferences?.EnableHistoryTranslation
                ?? global.EnableIncomingTranslation;
            OutgoingTranslationEnabled.IsChecked =
                preferences?.EnableOutgoingTranslation
                ?? global.EnableOutgoingTranslation;
            ShowOutgoingOriginal.IsChecked =
                preferences?.ShowOutgoingOriginal
                ?? global.ShowOutgoingOriginal;
            UpdateLanguages(
                preferences?.IncomingTargetLanguage
                ?? global.IncomingTargetLanguage,
                preferences?.OutgoingSourceLanguage
                ?? global.OutgoingSourceLanguage,
                preferences?.OutgoingTargetLanguage
                ?? global.OutgoingTargetLanguage);
            UpdateControlsEnabled();
        }
        finally
        {
            _loading = false;
        }
    }

    internal ChatTranslationPreferences ReadSettings()
    {
        if (UseGlobalSettings.IsChecked == true)
        {
            // All ten fields after the flag are null, so nothing from the controls is kept while
            // global settings are in force.
            return new ChatTranslationPreferences(
                true,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null);
        }

        var target = GetSelectedLanguage(IncomingTargetLanguage);
        var source = GetSelectedLanguage(OutgoingSourceLanguage);
        var outgoingTarget = GetSelectedLanguage(
            OutgoingTargetLanguage);
        // An empty selection in any of the three boxes blocks saving with a localized message
        // instead of producing an incomplete override.
        if (target.Length == 0
            || source.Length == 0
            || outgoingTarget.Length == 0)
            throw new InvalidOperationException(
                UiLocalization.Get(
                    "Workspace_InvalidLanguages"));
        // Positional arguments must follow the record's parameter order, which differs from the
        // order of the controls. The engine choice is passed twice: as the result of UsesService
        // and as FromMode.
        return new ChatTranslationPreferences(
            false,
            false,
            TranslationEngines.UsesService(
                TranslationMode.SelectedValue as string),
            HistoryTranslationEnabled.IsChecked == true,
            OutgoingTranslationEnabled.IsChecked == true,
            target,
            source,
            outgoingTarget,
            TranslationEngines.FromMode(
                TranslationMode.SelectedValue as string),
            IncomingTranslationEnabled.IsChecked == true,
            ShowOutgoingOriginal.IsChecked == true);
    }

    private void UseGlobalSettings_Changed(
        object sender,
        RoutedEventArgs e)
    {
        // Skipped while loading, since LoadSettings updates the enabled state itself at the end.
        if (!_loading)
            UpdateControlsEnabled();
    }

    private void UpdateControlsEnabled()
    {
        var manual =
            UseGlobalSettings.IsChecked != true;
        TranslationMode.IsEnabled = manual;
        HistoryTranslationEnabled.IsEnabled = manual;
        IncomingTranslationEnabled.IsEnabled = manual;
        OutgoingTranslationEnabled.IsEnabled = manual;
        ShowOutgoingOriginal.IsEnabled = manual;
        IncomingTargetLanguage.IsEnabled = manual;
        OutgoingSourceLanguage.IsEnabled = manual;
        OutgoingTargetLanguage.IsEnabled = manual;
    }

    private void TranslationMode_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (!_loading)
            UpdateLanguages();
    }

    /// <summary>
    /// Null arguments go straight to SetLanguages. When the mode does not use a service, the engine
    /// is null and all three lists come from GetAvailableLanguages with a null engine.
    /// </summary>
    private void UpdateLanguages(
        string? incoming = null,
        string? outgoingSource = null,
        string? outgoingTarget = null)
    {
        var mode = TranslationMode.SelectedValue as string;
        var engine = TranslationEngines.UsesService(mode)
            ? TranslationEngines.FromMode(mode)
            : null;
        IncomingTargetLanguage.SetLanguages(
            Languages.GetAvailableLanguages(
                engine,
                isSource: false),
            incoming);
        OutgoingSourceLanguage.SetLanguages(
            Languages.GetAvailableLanguages(
                engine,
                isSource: true),
            outgoingSource);
        OutgoingTargetLanguage.SetLanguages(
            Languages.GetAvailableLanguages(
                engine,
                isSource: false),
            outgoingTarget);
    }

    private static string GetSelectedLanguage(
        LanguageSearchBox control) =>
        control.SelectedLanguage;
}

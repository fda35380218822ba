/*
 * A settings panel that offers two translation modes and rebuilds its language pickers for the
 * engine each mode selects. It converts between its controls and a TranslationApiSettings record.
 * LoadSettings fills the controls from saved settings, and ReadSettings returns a copy with the
 * shown fields replaced. Changing the mode refreshes the language lists and passes the current
 * choices back in.
 */
using System.Windows;
using System.Windows.Controls;

namespace TgTranslateDemo;

public partial class TranslationSettingsView : UserControl
{
    public TranslationSettingsView()
    {
        InitializeComponent();
        foreach (var mode in new[] { TranslationEngines.GoogleMode, TranslationEngines.DeepLMode })
            TranslationMode.Items.Add(new ComboBoxItem { Content = TranslationEngines.DisplayName(TranslationEngines.FromMode(mode)), Tag = mode });
        TranslationMode.SelectedIndex = 0;
        // Switching mode re-lists the languages for the new engine and passes the current three
        // choices along so they can carry over.
        TranslationMode.SelectionChanged += (_, _) => UpdateLanguages(
            TargetLanguage.SelectedLanguage, OutgoingSourceLanguage.SelectedLanguage, OutgoingTargetLanguage.SelectedLanguage);
        DesignLayoutEngine.Apply(this, App.Design.Elements, nameof(TranslationSettingsView));
    }

    internal void LoadSettings(TranslationApiSettings settings)
    {
        TranslationMode.SelectedValue = TranslationEngines.ToMode(settings.UpstreamEngine);
        HistoryTranslationEnabled.IsChecked = settings.EnableHistoryTranslation;
        // A null incoming flag falls back to the history flag.
        IncomingTranslationEnabled.IsChecked = settings.EnableIncomingTranslation ?? settings.EnableHistoryTranslation;
        OutgoingTranslationEnabled.IsChecked = settings.EnableOutgoingTranslation;
        ShowOutgoingOriginal.IsChecked = settings.ShowOutgoingOriginal;
        IgnoredSenderNames.Text = settings.IgnoredSenderNames ?? string.Empty;
        // Called after the mode is set so the lists match the saved engine.
        UpdateLanguages(settings.IncomingTargetLanguage, settings.OutgoingSourceLanguage, settings.OutgoingTargetLanguage);
    }

    /// <summary>
    /// The fields shown here replace those of <paramref name="current"/>; the rest are kept.
    /// </summary>
    internal TranslationApiSettings ReadSettings(TranslationApiSettings current)
    {
        var mode = TranslationMode.SelectedValue as string ?? TranslationEngines.GoogleMode;
        // Any empty language choice aborts with a localized error instead of saving.
        if (TargetLanguage.SelectedLanguage.Length == 0
            || OutgoingSourceLanguage.SelectedLanguage.Length == 0
            || OutgoingTargetLanguage.SelectedLanguage.Length == 0)
            throw new InvalidOperationException(UiLocalization.Get("Workspace_InvalidLanguages"));
        return current with
        {
            UseVps = TranslationEngines.UsesService(mode),
            UpstreamEngine = TranslationEngines.FromMode(mode),
            IncomingTargetLanguage = TargetLanguage.SelectedLanguage,
            OutgoingSourceLanguage = OutgoingSourceLanguage.SelectedLanguage,
            OutgoingTargetLanguage = OutgoingTargetLanguage.SelectedLanguage,
            EnableHistoryTranslation = HistoryTranslationEnabled.IsChecked == true,
            EnableIncomingTranslation = IncomingTranslationEnabled.IsChecked == true,
            EnableOutgoingTranslation = OutgoingTranslationEnabled.IsChecked == true,
            ShowOutgoingOriginal = ShowOutgoingOriginal.IsChecked == true,
            IgnoredSenderNames = IgnoredSenderNames.Text
        };
    }

    private void UpdateLanguages(string? incoming, string? outgoingSource, string? outgoingTarget)
    {
        var engine = TranslationEngines.FromMode(TranslationMode.SelectedValue as string ?? TranslationEngines.GoogleMode);
        // The source picker gets no preferred value, unlike the other three.
        SourceLanguage.SetLanguages(Languages.GetAvailableLanguages(engine, isSource: true));
        TargetLanguage.SetLanguages(Languages.GetAvailableLanguages(engine, isSource: false), incoming);
        OutgoingSourceLanguage.SetLanguages(Languages.GetAvailableLanguages(engine, isSource: true), outgoingSource);
        OutgoingTargetLanguage.SetLanguages(Languages.GetAvailableLanguages(engine, isSource: false), outgoingTarget);
    }
}

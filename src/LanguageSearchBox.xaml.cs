/*
 * Provides a searchable language picker: the user types into a text box, a popup list shows
 * matching options, and the choice is committed or reverted when focus leaves, Enter or Escape is
 * pressed, or an item is clicked. SetLanguages must be called to supply options, since the list
 * starts empty. All text writes go through SelectOption, which raises the _updating guard so its
 * own text change does not reopen the popup. SelectionChanged fires only when the user commits
 * something that resolves to an option. Setting SelectedLanguage in code never raises it.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TgTranslateDemo;

public partial class LanguageSearchBox : UserControl
{
    /// <summary>
    /// Replaced wholesale by SetLanguages with its own list copy, so later changes to the caller's
    /// sequence are not seen.
    /// </summary>
    private IReadOnlyList<LanguageOption> _languages = Array.Empty<LanguageOption>();
    /// <summary>
    /// Last committed option; Escape and unresolvable text fall back to it.
    /// </summary>
    private LanguageOption? _selected;
    /// <summary>
    /// True only while SelectOption rewrites the text, so the TextChanged handler's
    /// UpdateSuggestions call returns at once instead of reopening the popup.
    /// </summary>
    private bool _updating;

    public LanguageSearchBox()
    {
        InitializeComponent();
        IsEnabledChanged += (_, _) => { if (!IsEnabled) SuggestionsPopup.IsOpen = false; };
        DesignLayoutEngine.Apply(this, App.Design.Elements, nameof(LanguageSearchBox));
    }

    public event RoutedEventHandler? SelectionChanged;

    public string SelectedLanguage
    {
        // Reads the live text, so unambiguous typed text counts even before it is committed;
        // nothing resolvable gives an empty string.
        get => ResolveSelection()?.InternalName ?? string.Empty;
        // An unknown or blank name finds nothing and clears both the selection and the text.
        set => SelectOption(FindLanguage(value), notify: false);
    }

    public void SetLanguages(IEnumerable<LanguageOption> languages, string? preferredLanguage = null)
    {
        ArgumentNullException.ThrowIfNull(languages);
        _languages = languages.ToList();
        // Keeps the preferred name, else the current one, else the first option; an empty list
        // leaves nothing selected.
        var selected = FindLanguage(preferredLanguage ?? SelectedLanguage) ?? _languages.FirstOrDefault();
        SelectOption(selected, notify: false);
    }

    private LanguageOption? FindLanguage(string? internalName)
        => string.IsNullOrWhiteSpace(internalName) ? null
         : _languages.FirstOrDefault(option => string.Equals(option.InternalName, internalName, StringComparison.OrdinalIgnoreCase));

    private LanguageOption? ResolveSelection()
    {
        // Resolution order: empty text keeps the selection, then text equal to the selected
        // option's display text, then a unique exact match on any name or code, then a unique
        // Matches hit. For example, "ja" exactly equals Japanese's second code, so that option is
        // returned.
        var query = SearchTextBox.Text.Trim();
        if (query.Length == 0) return _selected;
        if (_selected is not null && string.Equals(query, _selected.DisplayText, StringComparison.OrdinalIgnoreCase))
            return _selected;
        var exactMatches = _languages.Where(option =>
            (string.Equals(query, option.DisplayText, StringComparison.OrdinalIgnoreCase)
             || string.Equals(query, option.DisplayName, StringComparison.OrdinalIgnoreCase)
             || string.Equals(query, option.InternalName, StringComparison.OrdinalIgnoreCase)
             || string.Equals(query, option.EnglishName, StringComparison.OrdinalIgnoreCase)
             || string.Equals(query, option.NiutransCode, StringComparison.OrdinalIgnoreCase))
            || string.Equals(query, option.DeepLCode, StringComparison.OrdinalIgnoreCase)).ToList();
        if (exactMatches.Count == 1) return exactMatches[0];
        // Two items are enough to tell a unique hit from an ambiguous one, which returns null.
        var prefix = _languages.Where(option => option.Matches(query)).Take(2).ToList();
        return prefix.Count == 1 ? prefix[0] : null;
    }

    private void SelectOption(LanguageOption? option, bool notify)
    {
        // The try/finally clears the guard even if setting the text or popup throws.
        _updating = true;
        try { _selected = option; SearchTextBox.Text = option?.DisplayText ?? string.Empty; SuggestionsPopup.IsOpen = false; }
        finally { _updating = false; }
        // Raised after the guard is cleared so handlers see a settled control.
        if (notify) SelectionChanged?.Invoke(this, new RoutedEventArgs());
    }

    private void CommitOrRestore()
    {
        var selected = ResolveSelection();
        // Notifies whenever the text resolved, even to the option already selected; unresolved
        // text silently restores the old choice, or the first option if there was none.
        SelectOption(selected ?? _selected ?? _languages.FirstOrDefault(), notify: selected is not null);
    }

    private void UpdateSuggestions(bool showAll = false)
    {
        if (_updating || !IsEnabled) return;
        var query = showAll ? string.Empty : SearchTextBox.Text.Trim();
        var items = _languages
            .Where(option => query.Length == 0 || option.Matches(query))
            .Take(50)
            .ToList();
        SuggestionsList.ItemsSource = items;
        SuggestionsList.SelectedItem = showAll ? _selected : null;
        // Opens only while the box or list has keyboard focus, so filtering while unfocused never
        // shows the popup.
        SuggestionsPopup.IsOpen = items.Count > 0
            && (SearchTextBox.IsKeyboardFocusWithin || SuggestionsList.IsKeyboardFocusWithin);
        if (SuggestionsPopup.IsOpen && showAll && _selected is not null && items.Contains(_selected))
            SuggestionsList.ScrollIntoView(_selected);
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => UpdateSuggestions();

    private void SearchTextBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsEnabled) return;
        SearchTextBox.Focus();
        // Clearing shows the whole list; showAll then pre-selects and scrolls to the current
        // option.
        SearchTextBox.Clear();
        UpdateSuggestions(showAll: true);
    }

    private void SearchTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        SearchTextBox.SelectAll();
        UpdateSuggestions(showAll: true);
    }

    private void SearchTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Focus moving into the suggestion list is not a commit.
        if (SuggestionsList.IsKeyboardFocusWithin || SuggestionsPopup.IsKeyboardFocusWithin) return;
        CommitOrRestore();
        SuggestionsPopup.IsOpen = false;
    }

    private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down hands focus to the first suggestion so arrow keys browse the list.
        if (e.Key == Key.Down && SuggestionsList.Items.Count > 0)
        {
            SuggestionsList.SelectedIndex = 0;
            SuggestionsList.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitOrRestore();
            SuggestionsPopup.IsOpen = false;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SelectOption(_selected, notify: false);
            e.Handled = true;
        }
    }

    private void SuggestionsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (SuggestionsList.SelectedItem is not LanguageOption option) return;
        SelectOption(option, notify: true);
        SearchTextBox.Focus();
    }

    private void SuggestionsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SuggestionsList.SelectedItem is LanguageOption option)
        {
            SelectOption(option, notify: true);
            SearchTextBox.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            SelectOption(_selected, notify: false);
            SearchTextBox.Focus();
            e.Handled = true;
        }
    }
}

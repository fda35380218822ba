/*
 * Modal prompt for editing a suggested account label. Confirming stores the trimmed text in
 * AccountLabelValue, or the suggestion if the text is blank, and closes with DialogResult true.
 */
using System.Windows;

namespace TgTranslateDemo;

public partial class AccountLabelDialog : Window
{
    private readonly string _defaultLabel;

    public string AccountLabelValue { get; private set; } = string.Empty;

    public AccountLabelDialog(string suggestedLabel)
    {
        InitializeComponent();
        UiLocalization.ApplyWindow(this);
        _defaultLabel = suggestedLabel;
        AccountLabelText.Text = suggestedLabel;
        AccountLabelText.SelectAll();
        AccountLabelText.Focus();
        DesignLayoutEngine.Apply(this, App.Design.Elements, nameof(AccountLabelDialog));
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var value = AccountLabelText.Text.Trim();
        // Whitespace-only input such as "   " trims to empty and falls back to the label passed to
        // the constructor.
        AccountLabelValue = value.Length == 0 ? _defaultLabel : value;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

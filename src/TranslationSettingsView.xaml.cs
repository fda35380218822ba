using System.Windows;
using System.Windows.Controls;

namespace TgTranslateDemo;

public partial class TranslationSettingsView : UserControl
{
    public TranslationSettingsView()
    {
        InitializeComponent();
        // Layout is applied after InitializeComponent so that the named elements exist.
        DesignLayoutEngine.Apply(this, App.Design.Elements, nameof(TranslationSettingsView));
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fenrevel.Wss.SetupTool;

/// <summary>
/// Attached behaviour: selects all text whenever a TextBox with Active set to true gets keyboard
/// focus.
/// </summary>
internal static class SelectTextOnFocus
{
    public static readonly DependencyProperty ActiveProperty =
        DependencyProperty.RegisterAttached(
            "Active",
            typeof(bool),
            typeof(SelectTextOnFocus),
            new PropertyMetadata(false, ActivePropertyChanged));

    public static void SetActive(TextBox tb, bool value)
    {
        tb.SetValue(ActiveProperty, value);
    }

    private static void ActivePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox textBox)
        {
            return;
        }

        // ReSharper disable once InvertIf  -- It's clearer this way.
        if (e.NewValue as bool? == true) // We use this oddly structured conditional to safely handle nulls.
        {
            // Setting true more than once subscribes again; false removes only one subscription.
            textBox.GotKeyboardFocus += OnKeyboardFocusSelectText;
        }
        else
        {
            textBox.GotKeyboardFocus -= OnKeyboardFocusSelectText;
        }
    }

    private static void OnKeyboardFocusSelectText(object sender, KeyboardFocusChangedEventArgs e)
    {
        // ReSharper disable once InvertIf  -- It's clearer as a statement instead of an expression.
        if (e.OriginalSource is TextBox textBox)
        {
            textBox.SelectAll();
        }
    }
}

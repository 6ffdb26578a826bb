/*
 * Lets a TextBox opt in, through an attached bool property, to leaving the field when Return is
 * pressed. Setting the property to true hooks a PreviewKeyDown handler and setting it to false
 * unhooks it. On Return the handler moves focus to the next element and then clears keyboard
 * focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fenrevel.Wss.SetupTool;

internal static class CommitOnEnterBehavior
{
    public static readonly DependencyProperty CommitOnEnterProperty =
        DependencyProperty.RegisterAttached(
            "CommitOnEnter",
            typeof(bool),
            typeof(CommitOnEnterBehavior),
            new UIPropertyMetadata(false, CommitOnEnterChanged));

    public static bool GetCommitOnEnter(TextBox tb)
    {
        return (bool)tb.GetValue(CommitOnEnterProperty);
    }

    public static void SetCommitOnEnter(TextBox tb, bool value)
    {
        tb.SetValue(CommitOnEnterProperty, value);
    }

    private static void CommitOnEnterChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs e)
    {
        if (depObj is not TextBox tb)
        {
            return;
        }

        if (e.NewValue is not bool commitOnEnter)
        {
            return;
        }

        // The changed callback only runs when the value actually changes, so a false-to-true
        // switch subscribes once and the handler is not attached twice.
        if (commitOnEnter)
        {
            tb.PreviewKeyDown += ItemOnPreviewKeyDown;
        }
        else
        {
            tb.PreviewKeyDown -= ItemOnPreviewKeyDown;
        }
    }

    private static void ItemOnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // ReSharper disable once InvertIf  -- It's clearer as a statement than an expression.
        if (e.Key is Key.Return)
        {
            (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            // This runs after MoveFocus, so it also takes keyboard focus away from whatever
            // element received it.
            Keyboard.ClearFocus();
        }
    }
}

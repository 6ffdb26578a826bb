/*
 * Restricts a WPF text box to a hex address typed as three dot-separated octets of up to two hex
 * digits each, such as "0A.1B.FF". Keyboard and paste input are filtered before they reach the
 * text. A filled octet moves the caret into the next one by appending a dot and selecting it, and
 * Tab, Shift+Tab, period and Backspace move between octets rather than acting on single
 * characters. The MoveNext flag carries a pending move from OnPreviewTextInput to OnTextChanged,
 * because the typed character is only in Text after the change. Text is upper-cased on each change
 * and padded to two digits per octet when focus leaves.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fenrevel.Wss.SetupTool.Controls
{
    public sealed class MacAddressTextBox : TextBox
    {
        public MacAddressTextBox()
        {
            // Paste is handled here rather than in OnPreviewTextInput, so TextPasted applies its
            // own character and format checks.
            DataObject.AddPastingHandler(this, TextPasted);
            // Limits typed length only; TextPasted separately requires a pasted result of exactly
            // 8 characters.
            MaxLength = 15;
        }

        /// <summary>
        /// Set when a keystroke fills octet 0 or 1 to two characters; OnTextChanged clears it and
        /// does the move once the character is in Text.
        /// </summary>
        private bool MoveNext { get; set; }

        #region ovverides

        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            base.OnPreviewTextInput(e);

            // Anything other than hex digits and '.' is rejected before it reaches the text.
            if (e.Text.Any(IsInvalidChar))
            {
                e.Handled = true;
                return;
            }

            // A third dot would start a fourth octet, so '.' is rejected once two dots exist.
            if (e.Text.Contains('.') && !CanAddNewOctet(Text))
            {
                e.Handled = true;
                return;
            }

            // Builds the text as it would look after this input, replacing any selection, so octet
            // lengths can be checked before the input is accepted.
            string text;
            if (SelectionLength > 0)
            {
                var selectionIndex = SelectionStart;
                text = Text.Remove(SelectionStart, SelectionLength).Insert(selectionIndex, e.Text);
            }
            else
            {
                text = Text.Insert(CaretIndex, e.Text);
            }

            if (!string.IsNullOrEmpty(text))
            {
                // The caret still sits before the inserted text, so its octet index in the
                // predicted text is the octet being typed into.
                var octetIndex = GetOctetIndex(text, CaretIndex);
                var octet = GetOctet(text, octetIndex);

                // The last octet has no next octet to overflow into, so a third character there is
                // dropped.
                if (octetIndex == 2 && octet.Length == 3)
                {
                    e.Handled = true;
                    return;
                }
                else if (octetIndex < 2 && octet.Length == 2)
                {
                    // Octet 0 or 1 has just become full: the character is let through and the move
                    // to the next octet waits for OnTextChanged.
                    MoveNext = true;
                    return;
                }
                else if (octet.Length > 2)
                {
                    // An earlier octet that would reach three characters drops the character and
                    // moves on instead; e.g. typing "C" into octet "AB" selects the next octet
                    // without changing "AB".
                    e.Handled = true;
                    MoveToNextOctet(true);
                    return;
                }
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Makes the move requested in OnPreviewTextInput now that Text includes the typed
            // character.
            if (MoveNext)
            {
                MoveNext = false;
                MoveToNextOctet(true);
            }

            // Upper-casing reassigns Text, which moves the caret, so the caret and any selection
            // are saved and restored around it.
            if (SelectedText.Length == 0)
            {
                var index = CaretIndex;
                Text = Text.ToUpper();
                CaretIndex = index;
            }
            else
            {
                var selectionStart = SelectionStart;
                var selectionLength = SelectedText.Length;
                var index = CaretIndex;
                Text = Text.ToUpper();
                CaretIndex = index;
                Select(selectionStart, selectionLength);
            }

            base.OnTextChanged(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            switch (e.Key)
            {
                case Key.Tab:
                    // Tab and Shift+Tab step between octets when there is one in that direction;
                    // from octet 2 (Tab) or octet 0 (Shift+Tab) the key is left unhandled, so
                    // normal focus navigation takes over.
                    var octetIndex = GetOctetIndex(Text, CaretIndex);
                    if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
                    {
                        if (octetIndex > 0)
                        {
                            MoveToPreviousOctet();
                            e.Handled = true;
                        }
                    }
                    else if (octetIndex < 2)
                    {
                        MoveToNextOctet(true);
                        e.Handled = true;
                    }
                    break;

                case Key.Decimal:
                case Key.OemPeriod:
                    // A period only moves on when the current octet has content, and the key is
                    // always marked handled.
                    if (!string.IsNullOrEmpty(GetOctet(Text, GetOctetIndex(Text, CaretIndex))))
                    {
                        MoveToNextOctet(true);
                    }
                    e.Handled = true;
                    break;
                case Key.Back:
                    if (SelectionLength > 0)
                    {
                        // Deleting a selection that crosses a dot, other than the whole text,
                        // would merge octets, so it is blocked.
                        if (SelectionLength != Text.Length && SelectedText.Contains('.'))
                        {
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        // With no selection, Backspace just after a dot moves the caret before the
                        // dot and lets the key go on, so it deletes the previous octet's last
                        // character instead of the dot.
                        var previous = CaretIndex - 1;
                        if (previous != -1)
                        {
                            if (Text[previous] == '.')
                            {
                                // An empty octet after the dot gets a "0" first; e.g. "AB." with
                                // the caret at 3 becomes "AB.0" with the caret at 2, and Backspace
                                // then leaves "A.0".
                                if (string.IsNullOrEmpty(GetOctet(Text, GetOctetIndex(Text, CaretIndex))))
                                {
                                    Text = Text.Insert(CaretIndex, "0");
                                }
                                CaretIndex = previous;
                            }
                        }
                    }
                    break;
                case Key.Space:
                    // Spaces are discarded at the key level.
                    e.Handled = true;
                    break;
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            // Builds the full "XX.XX.XX" form: missing octets become "00" and single digits get a
            // leading zero, e.g. "A..5" becomes "0A.00.05" and empty text becomes "00.00.00".
            var oct1 = GetOctet(Text, 0);
            var oct2 = GetOctet(Text, 1);
            var oct3 = GetOctet(Text, 2);

            oct1 = string.IsNullOrEmpty(oct1) ? "00" : oct1;
            oct2 = string.IsNullOrEmpty(oct2) ? "00" : oct2;
            oct3 = string.IsNullOrEmpty(oct3) ? "00" : oct3;

            if (oct1.Length == 1) { oct1 = "0" + oct1; }
            if (oct2.Length == 1) { oct2 = "0" + oct2; }
            if (oct3.Length == 1) { oct3 = "0" + oct3; }

            Text = oct1 + "." + oct2 + "." + oct3;

            base.OnLostFocus(e);
        }

        protected override void OnManipulationCompleted(System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            base.OnManipulationCompleted(e);
        }

        #endregion

        private void TextPasted(object sender, DataObjectPastingEventArgs e)
        {
            // Only string data is checked; other formats pass through without being cancelled.
            if (e.DataObject.GetData(typeof(string)) is string s)
            {
                // Can't paste any non-octet values
                if (s.Any(IsInvalidChar))
                {
                    e.CancelCommand();
                    return;
                }

                // If pasted value goes over the max length, block the pasting
                var result = (SelectionLength > 0) ? Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, s) : Text.Insert(CaretIndex, s);
                // Only a complete address is accepted, e.g. pasting "12.34.56" into an empty box;
                // any result that is not 8 characters with exactly two dots is refused.
                if (result.Count(c => c == '.') != 2 || result.Length != 8)
                {
                    e.CancelCommand();
                }
            }
        }

        /// <summary>
        /// Selects the octet after the caret's octet so the next keystrokes replace it, and does
        /// nothing in the last octet. An empty current octet is filled with "00" first, and with
        /// addOctet a dot is appended when none follows the current octet.
        /// </summary>
        private void MoveToNextOctet(bool addOctet = false)
        {
            var octetIndex = GetOctetIndex(Text, CaretIndex);
            if (octetIndex == 2) { return; }

            if (string.IsNullOrEmpty(GetOctet(Text, GetOctetIndex(Text, CaretIndex))))
            {
                Text = Text.Insert(CaretIndex, "00");
            }

            var segments = Text.Count(c => c == '.');
            if (addOctet && octetIndex >= segments)
            {
                Text = Text + ".";
            }

            // dots holds the first dot positions, defaulting to Text.Length where no dot exists,
            // so the target octet runs from dots[octetIndex]+1 up to dots[octetIndex+1]; e.g.
            // "AB.CD" from octet 0 gives [2,5,5] and Select(3,2) picks "CD".
            var j = 0;
            var dots = new int[] { Text.Length, Text.Length, Text.Length };
            for (var i = 0; i < Text.Length; i++)
            {
                if (Text[i] == '.')
                {
                    dots[j++] = i;
                    if (j == 3) { break; }
                }
            }

            var length = dots[octetIndex + 1] - dots[octetIndex] - 1;
            // A freshly appended dot leaves an octet of zero length, which is raised to 1; e.g.
            // "AB." from octet 0 gives dots [2,3,3] and Select(3,1).
            if (length <= 0) { length = 1; }
            Select(dots[octetIndex] + 1, length);
        }

        /// <summary>
        /// Selects the octet before the caret's octet and does nothing in octet 0; an empty current
        /// octet is filled with "00" first.
        /// </summary>
        private void MoveToPreviousOctet()
        {
            var octetIndex = GetOctetIndex(Text, CaretIndex);
            if (octetIndex == 0) { return; }

            if (string.IsNullOrEmpty(GetOctet(Text, GetOctetIndex(Text, CaretIndex))))
            {
                Text = Text.Insert(CaretIndex, "00");
            }

            var j = 1;
            // dots[0] = -1 marks the start of octet 0, so octet k spans dots[k]+1 up to dots[k+1];
            // e.g. "AB.CD.EF" from octet 1 gives [-1,2,5] and Select(0,2) picks "AB".
            var dots = new int[] { -1, Text.Length, Text.Length };
            for (var i = 0; i < Text.Length; i++)
            {
                if (Text[i] == '.')
                {
                    dots[j++] = i;
                    if (j == 3) { break; }
                }
            }

            Select(dots[octetIndex - 1] + 1, dots[octetIndex] - dots[octetIndex - 1] - 1);
        }

        private static bool IsInvalidChar(char c)
        {
            // Accepts digits, '.', and the letters a to f in either case.
            return (!char.IsDigit(c) && c != '.' && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'));
        }

        private static bool CanAddNewOctet(string text)
        {
            return text.Count(c => c == '.') < 2;
        }

        private static int GetOctetIndex(string text, int caretIndex)
        {
            // Counts the dots before the caret, e.g. caret 4 in "AB.CD.EF" gives 1; the caret must
            // not be past the end of the text.
            return text.Substring(0, caretIndex).Count(c => c == '.');
        }

        private static string GetOctet(string text, int octetIndex)
        {
            // Collects the characters after the octetIndex-th dot up to the next dot; an empty or
            // absent octet gives an empty string.
            var index = 0;
            var octet = string.Empty;
            foreach (var c in text)
            {
                if (c == '.')
                {
                    ++index;
                }
                else
                {
                    if (index == octetIndex)
                    {
                        octet += c;
                    }
                }
            }
            return octet;
        }
    }
}
